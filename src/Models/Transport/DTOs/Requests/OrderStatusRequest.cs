using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Requests
{
    /// <summary>
    /// Body asking for a command status: organizationId from the base class plus the correlationId
    /// that names the command.
    /// </summary>
    public class OrderStatusRequest : Request
    {
        [JsonProperty("correlationId")]
        public Guid CorrelationId { get; set; }
        public OrderStatusRequest(Guid organizationId, Guid correlationId) : base(organizationId)
        { CorrelationId = correlationId; }
    }
}
