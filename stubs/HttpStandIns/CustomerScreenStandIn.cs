// Stand-in for the web customer screen that shows the payment QR to the customer: it keeps what
// it was told to show until it is told to hide it.
using System.Net;
using Newtonsoft.Json.Linq;

namespace HttpStandIns
{
    public sealed class CustomerScreenStandIn : StandInServer
    {
        public CustomerScreenStandIn(int port = 0) : base(port)
        {
        }

        /// <summary>What the screen shows: type, text, sum, hideAdvertise and image; null when hidden.</summary>
        public JObject Shown { get; private set; }

        protected override (int Status, object Body) Handle(HttpListenerRequest request, string body)
        {
            if (request.HttpMethod != "POST")
                return (404, new { error = "Not found" });
            var sent = JObject.Parse(body);
            switch (request.Url.AbsolutePath)
            {
                case "/api/qr/show":
                    var shown = (JObject)sent["data"].DeepClone();
                    shown["type"] = sent["type"];
                    Shown = shown;
                    return (200, new { result = "ok" });
                case "/api/qr/hide":
                    Shown = null;
                    return (200, new { result = "ok" });
                default:
                    return (404, new { error = "Not found" });
            }
        }
    }
}
