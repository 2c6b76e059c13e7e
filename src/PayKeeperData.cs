/*
 * Storage record for one order, looked up by orderId. It holds the order status, the QR creation
 * response, the sum, the last payment state, and flags, where processed can also be left unset.
 */
using Brarovo.Front.Api.PayKeeperSbp.Models;
using System;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class PayKeeperData : IStorageItem
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }
        public bool? processed { get; set; }
        public QrCreateResponse response { get; set; }
        public Decimal sum { get; set; }
        public PaymentStateResponse state { get; set; }
        public bool fastfood { get; set; }
        public bool printed { get; set; }
        public bool prepayment { get; set; }
    }
}
