// Example start: does the POS host's part with the host stand-in (stubs/Brarovo.Front.Api.V9) and
// no more: a data folder, the main terminal, the PayKeeperSbp payment type and a user whose PIN is
// the plug-in's PIN setting; then it creates the plug-in, as the host does, and disposes it.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.PayKeeperSbp;

namespace ExampleHost
{
    internal static class Program
    {
        private static void Main()
        {
            var host = new FrontHost(Path.Combine(Path.GetTempPath(), "PayKeeperSbp.ExampleHost"));
            host.HostTerminal = new Terminal { Name = "Касса 1", IsMainTerminal = true };
            host.Terminals.Add(host.HostTerminal);
            host.PaymentTypes.Add(new PaymentType { Name = "СБП PayKeeper", PaymentSystemKey = "PayKeeperSbp" });
            var pluginConfig = XDocument.Load(typeof(PayKeeperSbpPlugin).Assembly.Location + ".config");
            var pin = pluginConfig.Descendants("setting").First(s => (string)s.Attribute("name") == "iikoUserPin").Element("value").Value;
            host.Users.Add(new User { Name = "PayKeeper", Pin = pin });

            host.Log.Info("Host: creating the plug-in");
            var plugin = new PayKeeperSbpPlugin();
            host.Log.Info("Host: disposing the plug-in");
            try
            {
                plugin.Dispose();
            }
            catch (Exception e)
            {
                host.Log.Error("Host: the plug-in failed to dispose", e);
            }
        }
    }
}
