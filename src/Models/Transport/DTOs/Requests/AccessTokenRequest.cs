/*
 * Body of the token request. ApiLogin is serialized as apiLogin, while AppId and ClientSecret keep
 * their property names as written.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Requests
{
    public class AccessTokenRequest
    {
        [JsonProperty("apiLogin")]
        public string ApiLogin { get; set; }
        public string AppId { get; set; }
        public string ClientSecret { get; set; }

        public AccessTokenRequest(string apiLogin, string appId, string clientSecret)
        {
            ApiLogin = apiLogin;
            AppId = appId;
            ClientSecret = clientSecret;
        }
    }
}
