using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Responses
{
    /// <summary>
    /// Base answer carrying only correlationId, which CloseDeliveryOrderByID returns directly.
    /// </summary>
    public class Response
    {
        [JsonProperty("correlationId")]
        public Guid CorrelationId { get; set; }
    }
}
