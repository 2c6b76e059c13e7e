using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Requests
{
    /// <summary>
    /// Body that closes a delivery order: organizationId from the base class plus orderId.
    /// </summary>
    public class CloseOrderRequest : Request
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        public CloseOrderRequest(Guid organizationId, Guid orderId) : base(organizationId)
        { OrderId = orderId; }
    }
}
