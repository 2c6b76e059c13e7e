/*
 * Holds an invoice state reply: id, status, pay amount, client id and order id, all kept as
 * strings.
 */
namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    public class InvoiceStateResponse
    {
        public string id { get; set; }

        public string status { get; set; }

        public string pay_amount { get; set; }

        public string clientid { get; set; }

        public string orderid { get; set; }
    }
}
