// Base of the HTTP stand-ins: a small HttpListener server on 127.0.0.1 that answers JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace HttpStandIns
{
    public abstract class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Starts listening on the port, or on a free one when it is 0.</summary>
        protected StandInServer(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Listen);
        }

        /// <summary>The base address, ending with "/".</summary>
        public string Url { get; }

        /// <summary>Answers one request: the HTTP status and the object sent back as JSON.</summary>
        protected abstract (int Status, object Body) Handle(HttpListenerRequest request, string body);

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status;
            object body;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();
                lock (this) (status, body) = Handle(context.Request, text);
            }
            catch (Exception e)
            {
                (status, body) = (500, new { msg = e.Message });
            }
            // A string body is a web page; anything else goes as JSON.
            var html = body as string;
            var bytes = Encoding.UTF8.GetBytes(html ?? JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = (html != null ? "text/html" : "application/json") + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        protected static Dictionary<string, string> ParseForm(string body) => body
            .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split(new[] { '=' }, 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");

        /// <summary>Amounts may come formatted in any culture: "100.5" or "100,5".</summary>
        protected static decimal ParseSum(string value) => decimal.Parse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture);

        public void Dispose()
        {
            if (!_listener.IsListening)
                return;
            _listener.Stop();
            _listener.Close();
        }
    }
}
