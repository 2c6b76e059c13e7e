/*
 * Shapes for deserializing invoice and payment records from the payment API's JSON, with
 * JsonProperty names mapping its lowercase fields onto these properties.
 */
using Newtonsoft.Json;
using System;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper.DTOs
{

    [JsonObject("invoices")]
    public class Invoices
    {
        [JsonProperty("id")]
        public long InvoiceId { get; set; }

        [JsonProperty("status")]
        public string State { get;set; }

        [JsonProperty("orderid")]
        public long OrderId { get; set; }

        /// <summary>
        /// decimal keeps money amounts exact.
        /// </summary>
        [JsonProperty("pay_amount")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Nullable, so a record whose paymentid is null or absent still deserializes.
        /// </summary>
        [JsonProperty("paymentid")]
		public Nullable<long> PaymentId { get; set; }
    }
    
    [JsonObject("payments")]
    public class Payments
    {
        [JsonProperty("id")]
        public long PaymentId { get; set; }

        [JsonProperty("status")]
        public string State { get; set; }

        [JsonProperty("orderid")]
        public long OrderId { get; set; }

        [JsonProperty("pay_amount")]
        public decimal Amount { get; set; }
    }
}
