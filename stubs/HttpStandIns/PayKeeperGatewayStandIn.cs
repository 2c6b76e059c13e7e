// Stand-in for the PayKeeper payment gateway: keeps invoices, SBP payments and payment tags in
// memory and serves the requests that the plug-in's PayKeeperApiService sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HttpStandIns
{
    /// <summary>
    /// Keeps invoices and SBP payments in memory, numbered from one shared counter starting after
    /// 1000, and answers as JSON. GET /info/settings/token checks the Basic credentials given to
    /// the constructor and issues a token that every POST must carry in its form field token;
    /// refusals by known requests come back with status 200 and a msg. An invoice from
    /// /change/invoice/preview/ reads as expired once its local-time expiry passes while unpaid;
    /// /bill/{id} with returnFormat=json and an sbp pstype opens a pending payment for it, and
    /// /pay/{id} plays the customer's bank, paying it (marking the invoice paid) or, with decline,
    /// failing it. Activating a known tag opens a payment bound to that tag, payable only while the
    /// tag still points to it. Reverse refunds up to the unrefunded remainder, e.g. a 100 payment
    /// refunded 40 keeps 60 refundable and is partially_refunded.
    /// </summary>
    public sealed class PayKeeperGatewayStandIn : StandInServer
    {
        private readonly string _basicAuth;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, long?> _tags;
        private long _lastId = 1000;

        /// <param name="tags">The payment tags (qrcId) the gateway knows.</param>
        public PayKeeperGatewayStandIn(string user, string password, IEnumerable<string> tags, int port = 0) : base(port)
        {
            _basicAuth = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{user}:{password}"));
            _tags = tags.ToDictionary(t => t, t => (long?)null);
        }

        public Dictionary<long, Invoice> Invoices { get; } = new Dictionary<long, Invoice>();
        public Dictionary<long, Payment> Payments { get; } = new Dictionary<long, Payment>();

        public sealed class Invoice
        {
            public long Id;
            public string Status = "created";
            public decimal PayAmount;
            public string OrderId, ClientId, ClientEmail, ClientPhone, ServiceName, Cart;
            public DateTime Expiry;
            public long? PaymentId;
        }

        public sealed class Payment
        {
            public long Id;
            public long? InvoiceId;
            public string Tag;
            public string Status = "pending";
            public decimal Amount, Refunded;
            public string OrderId, Cart;
        }

        protected override (int Status, object Body) Handle(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath;
            var query = request.QueryString;
            if (request.HttpMethod == "GET")
            {
                if (path == "/info/settings/token")
                {
                    if (request.Headers["Authorization"] != _basicAuth)
                        return (401, new { msg = "Authentication failed" });
                    var token = Guid.NewGuid().ToString("N");
                    _tokens.Add(token);
                    return (200, new { token });
                }
                if (path == "/info/invoice/byid/")
                    return (200, Invoices.TryGetValue(long.Parse(query["id"]), out var invoice)
                        ? (object)new { id = invoice.Id, status = InvoiceStatus(invoice), orderid = invoice.OrderId, pay_amount = invoice.PayAmount, paymentid = invoice.PaymentId }
                        : new { result = "fail", msg = "Счёт не найден" });
                if (path == "/info/payments/byid/")
                    return (200, Payments.TryGetValue(long.Parse(query["id"]), out var payment)
                        ? (object)new { id = payment.Id, status = payment.Status, orderid = payment.OrderId, pay_amount = payment.Amount }
                        : new { result = "fail", msg = "Платёж не найден" });
                if (path.StartsWith("/bill/") && query["returnFormat"] != "json")
                    return (200, $"<html><body><h1>Оплата счёта {path.Split('/')[2]}</h1></body></html>");
                if (path.StartsWith("/bill/"))
                    return (200, CreateSbpPayment(long.Parse(path.Split('/')[2]), query["pstype"]));
                if (path.StartsWith("/pay/"))
                    return (200, PayByQr(long.Parse(path.Split('/')[2]), query["decline"] != null));
                return (404, new { msg = "Not found" });
            }

            var form = ParseForm(body);
            if (!form.TryGetValue("token", out var sent) || !_tokens.Contains(sent))
                return (401, new { msg = "Token is not valid" });
            switch (path)
            {
                case "/change/invoice/preview/":
                    return (200, CreateInvoice(form));
                case "/change/invoice/send/":
                    if (!Invoices.TryGetValue(long.Parse(form["id"]), out var invoice))
                        return (200, new { msg = "Счёт не найден" });
                    return (200, string.IsNullOrEmpty(invoice.ClientEmail)
                        ? (object)new { msg = "У счёта не указан email клиента" }
                        : new { result = "success" });
                case "/change/payment/reverse/":
                    return (200, Reverse(long.Parse(form["id"]), ParseSum(form["amount"])));
                case "/change/sbpqr/activate/":
                    return (200, Activate(form));
                case "/change/sbpqr/deactivate/":
                    if (!_tags.ContainsKey(form["qrcId"]))
                        return (200, new { msg = "Метка не найдена" });
                    _tags[form["qrcId"]] = null;
                    return (200, new { result = "success" });
                default:
                    return (404, new { msg = "Not found" });
            }
        }

        private string InvoiceStatus(Invoice invoice)
            => invoice.Status == "created" && invoice.Expiry < DateTime.Now ? "expired" : invoice.Status;

        private object CreateInvoice(Dictionary<string, string> form)
        {
            var serviceName = JObject.Parse(form["service_name"]);
            var invoice = new Invoice
            {
                Id = ++_lastId,
                PayAmount = ParseSum(form["pay_amount"]),
                OrderId = form["orderid"],
                ClientId = form["clientid"],
                ClientEmail = form["client_email"],
                ClientPhone = form["client_phone"],
                Expiry = DateTime.ParseExact(form["expiry"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ServiceName = (string)serviceName["service_name"],
                Cart = (string)serviceName["cart"],
            };
            Invoices[invoice.Id] = invoice;
            return new { invoice_id = invoice.Id, invoice_url = $"{Url}bill/{invoice.Id}/" };
        }

        private object NewPayment(Payment payment)
        {
            payment.Id = ++_lastId;
            Payments[payment.Id] = payment;
            var link = $"{Url}pay/{payment.Id}";
            return new { payment_id = payment.Id, qr_id = "AD" + payment.Id.ToString("D30"), qr_link = link, qr_code = link };
        }

        private object CreateSbpPayment(long invoiceId, string psType)
        {
            if (!Invoices.TryGetValue(invoiceId, out var invoice))
                return new { msg = "Счёт не найден" };
            if (psType == null || !psType.StartsWith("sbp"))
                return new { msg = "Неизвестная платёжная система " + psType };
            if (InvoiceStatus(invoice) != "created")
                return new { msg = "Счёт нельзя оплатить: " + InvoiceStatus(invoice) };
            return NewPayment(new Payment { InvoiceId = invoice.Id, Amount = invoice.PayAmount, OrderId = invoice.OrderId, Cart = invoice.Cart });
        }

        /// <summary>The customer pays by the QR link; with decline the bank refuses.</summary>
        private object PayByQr(long paymentId, bool decline)
        {
            if (!Payments.TryGetValue(paymentId, out var payment) || payment.Status != "pending")
                return new { msg = "Платёж не ожидает оплаты" };
            if (payment.Tag != null && _tags[payment.Tag] != payment.Id)
                return new { msg = "Метка не активна" };
            payment.Status = decline ? "failed" : "success";
            if (!decline && payment.InvoiceId != null)
            {
                Invoices[payment.InvoiceId.Value].Status = "paid";
                Invoices[payment.InvoiceId.Value].PaymentId = payment.Id;
            }
            return new { result = payment.Status };
        }

        private object Reverse(long paymentId, decimal amount)
        {
            if (!Payments.TryGetValue(paymentId, out var payment) || (payment.Status != "success" && payment.Status != "partially_refunded"))
                return new { result = "fail", msg = "Платёж не оплачен" };
            if (amount <= 0 || amount > payment.Amount - payment.Refunded)
                return new { result = "fail", msg = $"Сумма возврата {amount} больше остатка платежа {payment.Amount - payment.Refunded}" };
            payment.Refunded += amount;
            payment.Status = payment.Refunded == payment.Amount ? "refunded" : "partially_refunded";
            return new { result = "success" };
        }

        private object Activate(Dictionary<string, string> form)
        {
            if (!_tags.ContainsKey(form["qrcId"]))
                return new { msg = "Метка не найдена" };
            var answer = NewPayment(new Payment { Tag = form["qrcId"], Amount = ParseSum(form["sum"]), OrderId = form["orderid"], Cart = form["cart"] });
            _tags[form["qrcId"]] = _lastId;
            return answer;
        }
    }
}
