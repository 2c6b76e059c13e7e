// Stand-in for the POS maker's delivery cloud API that closes paid courier deliveries: it issues
// access tokens to the API logins it knows and keeps the deliveries it closed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace HttpStandIns
{
    /// <summary>
    /// Issues a one-hour token to each known apiLogin that posts to /api/v2/access_token and
    /// demands a live bearer token on other POSTs; closing a delivery records its orderId and
    /// returns a fresh correlationId, whose status query answers Success, while unknown ones give
    /// Error.
    /// </summary>
    public sealed class DeliveryCloudStandIn : StandInServer
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
        private readonly HashSet<string> _apiLogins;
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        private readonly HashSet<Guid> _commands = new HashSet<Guid>();

        public DeliveryCloudStandIn(IEnumerable<string> apiLogins, int port = 0) : base(port)
        {
            _apiLogins = new HashSet<string>(apiLogins);
        }

        public List<Guid> ClosedDeliveries { get; } = new List<Guid>();

        protected override (int Status, object Body) Handle(HttpListenerRequest request, string body)
        {
            if (request.HttpMethod != "POST")
                return (404, new { errorDescription = "Not found" });
            var sent = JObject.Parse(body);
            if (request.Url.AbsolutePath == "/api/v2/access_token")
            {
                var login = (string)sent["apiLogin"];
                if (!_apiLogins.Contains(login))
                    return (401, new { errorDescription = $"Login {login} is not authorized." });
                var token = Guid.NewGuid().ToString("N");
                _tokens[token] = DateTime.UtcNow + TokenLifetime;
                return (200, new { token });
            }

            var bearer = (request.Headers["Authorization"] ?? "").Split(' ').Last();
            if (!_tokens.TryGetValue(bearer, out var expires) || expires < DateTime.UtcNow)
                return (401, new { errorDescription = "Token is expired or invalid" });
            switch (request.Url.AbsolutePath)
            {
                case "/api/1/deliveries/close":
                    ClosedDeliveries.Add((Guid)sent["orderId"]);
                    var correlationId = Guid.NewGuid();
                    _commands.Add(correlationId);
                    return (200, new { correlationId });
                case "/api/1/commands/status":
                    return (200, _commands.Contains((Guid)sent["correlationId"])
                        ? (object)new { state = "Success" }
                        : new { state = "Error", exception = new { message = "Operation not found" } });
                default:
                    return (404, new { errorDescription = "Not found" });
            }
        }
    }
}
