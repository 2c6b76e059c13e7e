// Starts one of the stand-in servers and keeps it up until Enter is pressed:
//   HttpStandIns.exe gateway [port] [user] [password] [tag...]
//   HttpStandIns.exe screen [port]
//   HttpStandIns.exe cloud [port] [apiLogin...]
using System;
using System.Linq;

namespace HttpStandIns
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var port = args.Length > 1 ? int.Parse(args[1]) : 0;
            var rest = args.Skip(2).ToArray();
            StandInServer server;
            switch (args.FirstOrDefault())
            {
                case "gateway":
                    server = new PayKeeperGatewayStandIn(rest.ElementAtOrDefault(0) ?? "admin", rest.ElementAtOrDefault(1) ?? "", rest.Skip(2), port);
                    break;
                case "screen":
                    server = new CustomerScreenStandIn(port);
                    break;
                case "cloud":
                    server = new DeliveryCloudStandIn(rest, port);
                    break;
                default:
                    Console.Error.WriteLine("Usage: HttpStandIns.exe gateway|screen|cloud [port] [...]");
                    return 2;
            }
            using (server)
            {
                Console.WriteLine($"{args[0]} stand-in listening on {server.Url}; Enter stops it");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
