/*
 * Answer to creating a QR payment: payment id, QR id, link and code, bound by property name.
 */
namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    public class QrCreateResponse
    {
        public int payment_id { get; set; }
        public string qr_id { get; set; }
        public string qr_link { get; set; }
        public string qr_code { get; set; }
    }
}
