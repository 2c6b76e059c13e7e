/*
 * Plain data holder pairing an order id with a payment sum.
 */
using System;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class QrRequest
    {
        public Guid orderId { get; set; }

        public decimal sum { get; set; }
    }
}
