using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Responses
{
    /// <summary>
    /// Error part of a status answer, holding only its message text.
    /// </summary>
    public class StatusException
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
