using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Responses
{
    /// <summary>
    /// Command status answer: a state string and, when present, an exception object with its
    /// message.
    /// </summary>
    public class StatusResponse
    {
        [JsonProperty("state")]
        public string State { get; set; }
        
        [JsonProperty("exception")]
        public StatusException Exception { get; set; }
    }
}
