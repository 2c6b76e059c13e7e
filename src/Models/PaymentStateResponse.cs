/*
 * Payment state answer: id, status, paid amount, and client and order identifiers, bound from JSON
 * by property name.
 */
namespace Brarovo.Front.Api.PayKeeperSbp.Models
    {
        public class PaymentStateResponse
        {
            public int id { get; set; }
            public string status { get; set; }
            public decimal pay_amount { get; set; }
            public string clientid { get; set; }
            public string orderid { get; set; }
        }
    }
