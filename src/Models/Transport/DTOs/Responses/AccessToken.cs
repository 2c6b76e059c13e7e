using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Responses
{
    /// <summary>
    /// Token answer: the token string plus the correlationId inherited from Response.
    /// </summary>
    public class AccessToken : Response
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
