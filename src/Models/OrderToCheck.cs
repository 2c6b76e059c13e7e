/*
 * Per-order payment record that OrderExternalDataHelper stores as JSON and reads back; the
 * constructor fills every field except PaymentAdded, which starts false.
 */
using System;

namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    public class OrderToCheck
    {
        public Guid OrderId { get; set; }
        public long OrderNumber { get; set; }
        public long PkPaymentId{ get; set; }
        public long InvoiceNumber { get; set; }
        public decimal OrderResultSum { get; set; }
        public string QrCode { get; set; }
        public string QrLink { get; set; }
        public long PkInvoiceId { get; set; }
        public string PkInvoiceLink { get; set; }
        /// <summary>Set once the invoice check has added the paid amount to the order.</summary>
        public bool PaymentAdded { get; set; }

        public OrderToCheck(Guid orderId, long orderNumber, decimal orderResultSum, long pkPaymentId, string qrCode, string qrLink, long pkInvoiceId, string pkInvoiceLink)
        {
            OrderId = orderId;
            OrderNumber = orderNumber;
            // The current date as ddMMyy, followed by the order number digits: order 42 gives the
            // six date digits, then 42. A leading zero in the day is lost in the parse. On a JSON
            // read the constructor runs again, and Newtonsoft then sets InvoiceNumber from the
            // stored value.
            InvoiceNumber = long.Parse(DateTime.Now.ToString("ddMMyy") + orderNumber);
            OrderResultSum = orderResultSum;
            PkPaymentId = pkPaymentId;
            QrCode = qrCode;
            QrLink = qrLink;
            PkInvoiceId = pkInvoiceId;
            PkInvoiceLink = pkInvoiceLink;
        }
    }
}
