/*
 * Calls the plug-in's PayKeeper client and API service against a gateway server started for each
 * test, then checks the client's answers or the invoices and payments the gateway keeps in memory.
 * A payment is made by opening its QR link, which the gateway takes as the customer paying.
 * Settings.Default and PayKeeperSbpPlugin.PayKeeperClient are static, and some tests write them.
 * Invoices and payments take their ids from one gateway counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.PayKeeperSbp;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper;
using Brarovo.Front.Api.PayKeeperSbp.Properties;
using HttpStandIns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PayKeeperSbp.Tests
{
    public class GatewayTests : HostTest
    {
        /// <summary>
        /// Query for the gateway's /bill/ route. A pstype starting with sbp makes it create an SBP
        /// payment for the invoice. returnFormat json makes it answer with that payment as JSON
        /// rather than with the HTML page.
        /// </summary>
        private static readonly Dictionary<string, object> SbpQr = new Dictionary<string, object> { { "pstype", "sbp_default" }, { "returnFormat", "json" } };
        private readonly PayKeeperGatewayStandIn _gateway;

        public GatewayTests()
        {
            _gateway = StartGateway("TAG-1");
        }

        private static PayKeeperApiClient Client => PayKeeperSbpPlugin.PayKeeperClient;

        [Fact]
        public void InvoiceAndItsSbpQrAreIssuedForAnOrder()
        {
            var order = TableOrder(500m);

            var invoice = Client.CreateInvoice(order, 500m, DateTime.Now.AddHours(1));
            // Every request for the invoice URL makes the gateway create a new pending payment, so
            // this call and the next give two payments of one invoice. With the counter at 1000,
            // the invoice gets 1001 and the payments 1002 and 1003.
            var qr = Client.GetQrCode((string)invoice["invoice_url"], SbpQr, out var error);
            var secondQr = Client.CreateQrCode((string)invoice["invoice_url"], SbpQr);

            var kept = _gateway.Invoices[(long)invoice["invoice_id"]];
            Assert.Equal(500m, kept.PayAmount);
            Assert.Equal(order.Number.ToString(), kept.OrderId);
            Assert.Equal($"Оплата заказа #{order.Number}", kept.ServiceName);
            Assert.Null(error);
            Assert.Equal(kept.Id, _gateway.Payments[qr.payment_id].InvoiceId);
            Assert.StartsWith(_gateway.Url + "pay/", qr.qr_link);
            Assert.Equal(kept.Id, _gateway.Payments[(long)secondQr["payment_id"]].InvoiceId);
        }

        [Fact]
        public void CartReachesTheGatewayOnlyWhenItsSumEqualsTheAmount()
        {
            Settings.Default.transferCart = true;
            // The client is rebuilt after transferCart is set. The later cartTax change works
            // without a rebuild, as the vat0 assert expects.
            PayKeeperSbpPlugin.PayKeeperClient = new PayKeeperApiClient();
            var order = TableOrder(1180m);
            var pizza = new ProductItem { Product = new Product { Name = "Пицца" }, Price = 300m, Amount = 2, ResultSum = 600m, TaxPercent = 20 };
            pizza.AssignedModifiers.Add(new ModifierItem { Product = new Product { Name = "Сыр" }, Price = 50m, ResultSum = 50m, TaxPercent = 10 });
            var halves = new CompoundItem
            {
                PrimaryComponent = new CompoundComponent { Product = new Product { Name = "Половина А" }, Price = 200m, ResultSum = 200m, TaxPercent = 20 },
                SecondaryComponent = new CompoundComponent { Product = new Product { Name = "Половина Б" }, Price = 200m, ResultSum = 200m, TaxPercent = 20 },
            };
            halves.CommonModifiers.Add(new ModifierItem { Product = new Product { Name = "Соус" }, Price = 30m, ResultSum = 30m, TaxPercent = 20 });
            order.Items.AddRange(new IOrderItem[] { pizza, halves, new ProductItem { Product = new Product { Name = "Доставка", Type = ProductType.Service }, Price = 100m, ResultSum = 100m } });

            var full = JArray.Parse(_gateway.Invoices[(long)Client.CreateInvoice(order, 1180m, DateTime.Now.AddHours(1))["invoice_id"]].Cart);
            // 1000 is not the items' 1180 (600 + 50 + 200 + 200 + 30 + 100), so no cart is
            // expected. The gateway keeps Cart null when the service_name JSON has no cart field.
            var part = _gateway.Invoices[(long)Client.CreateInvoice(order, 1000m, DateTime.Now.AddHours(1))["invoice_id"]].Cart;
            Settings.Default.cartTax = "vat0";
            var fixedTax = JArray.Parse(_gateway.Invoices[(long)Client.CreateInvoice(order, 1180m, DateTime.Now.AddHours(1))["invoice_id"]].Cart);

            Assert.Equal(new[] { "Пицца", "Сыр", "Половина А", "Половина Б", "Соус", "Доставка" }, full.Select(x => (string)x["name"]));
            // Tax follows TaxPercent: 20 gives vat20 and 10 gives vat10. The delivery line has no
            // percent and is a Service product, so it gets none and service.
            Assert.Equal(new[] { "vat20", "vat10", "vat20", "vat20", "vat20", "none" }, full.Select(x => (string)x["tax"]));
            Assert.Equal(new[] { "goods", "goods", "goods", "goods", "goods", "service" }, full.Select(x => (string)x["item_type"]));
            Assert.Equal(600m, (decimal)full[0]["sum"]);
            Assert.Null(part);
            Assert.All(fixedTax, x => Assert.Equal("vat0", (string)x["tax"]));

            var discounted = TableOrder(540m);
            discounted.Items.Add(new ProductItem { Product = new Product { Name = "Пицца" }, Price = 300m, Amount = 2, ResultSum = 540m, TaxPercent = 20 });
            var line = JArray.Parse(_gateway.Invoices[(long)Client.CreateInvoice(discounted, 540m, DateTime.Now.AddHours(1))["invoice_id"]].Cart).Single();
            // Two pizzas at 300, discounted to a ResultSum of 540, give the price 540 / 2 = 270,
            // not the list price 300.
            Assert.Equal((270m, 540m), ((decimal)line["price"], (decimal)line["sum"]));
        }

        [Fact]
        public void InvoiceIsSentByEmailOnlyWhenTheClientHasOne()
        {
            var delivery = CourierOrder(300m, Brarovo.Front.Api.Data.Brd.DeliveryStatus.New);
            delivery.Email = "client@example.com";
            var withEmail = (long)Client.CreateInvoice(delivery, 300m, DateTime.Now.AddHours(1))["invoice_id"];
            var withoutEmail = (long)Client.CreateInvoice(TableOrder(300m), 300m, DateTime.Now.AddHours(1))["invoice_id"];

            // The gateway's send route answers success only when the invoice has a client email;
            // otherwise its msg is expected back as SendEmail's error. The email was set on the
            // courier order, and the table order has none.
            Assert.True(Client.SendEmail(withEmail, out var error));
            Assert.Null(error);
            Assert.False(Client.SendEmail(withoutEmail, out error));
            Assert.Equal("У счёта не указан email клиента", error);
        }

        [Fact]
        public void PaidQrGivesThePaidStateAndAnUnknownIdGivesTheError()
        {
            var invoice = Client.CreateInvoice(TableOrder(250m), 250m, DateTime.Now.AddHours(1));
            var invoiceId = (long)invoice["invoice_id"];
            var qr = Client.GetQrCode((string)invoice["invoice_url"], SbpQr, out _);
            Assert.Equal("created", Client.GetInvoiceStatus(invoiceId, out _).status);

            // Paying marks the payment success and the invoice paid, and records the payment id on
            // the invoice. An expiry an hour ahead keeps the invoice from showing as expired.
            Open(qr.qr_link);

            var invoiceState = Client.GetInvoicesStatus(new List<long> { invoiceId }).Single();
            Assert.Equal(("paid", 250m, (long?)qr.payment_id), (invoiceState.State, invoiceState.Amount, invoiceState.PaymentId));
            Assert.Equal("success", Client.GetPaymentsStatus(new List<long> { qr.payment_id }).Single().State);
            var payment = Client.GetPaymentStatus(qr.payment_id, out var error);
            Assert.Equal(("success", 250m, (string)null), (payment.status, payment.pay_amount, error));
            Assert.Equal("paid", Client.GetInvoiceStatus(invoiceId, out error).status);
            Assert.Null(error);
            // Id 1 is never issued, since gateway ids start above 1000. Both lookups therefore get
            // the gateway's not-found answer, which is expected as null with the message in error.
            Assert.Null(Client.GetPaymentStatus(1, out error));
            Assert.Contains("Платёж не найден", error);
            Assert.Null(Client.GetInvoiceStatus(1, out error));
            Assert.Contains("Счёт не найден", error);
        }

        [Fact]
        public void RefundSucceedsWhileThePaymentCoversTheAmount()
        {
            var invoice = Client.CreateInvoice(TableOrder(500m), 500m, DateTime.Now.AddHours(1));
            var qr = Client.GetQrCode((string)invoice["invoice_url"], SbpQr, out _);
            Open(qr.qr_link);

            // Refunding 200 of 500 leaves 300 and the status partially_refunded. Asking for 400
            // next exceeds that remainder, so the gateway answers fail and puts the remainder 300
            // in its message.
            Assert.True(Client.RefundOrderPayment(qr.payment_id, 500m, 200m, out var status, out var error));
            Assert.Equal(("success", ""), (status, error));
            Assert.Equal("partially_refunded", _gateway.Payments[qr.payment_id].Status);
            Assert.False(Client.RefundOrderPayment(qr.payment_id, 500m, 400m, out status, out error));
            Assert.Equal("fail", status);
            Assert.Contains("больше остатка платежа 300", error);
        }

        [Fact]
        public void PaymentTagIsActivatedAndDeactivated()
        {
            Settings.Default.qrcId = "TAG-1";
            var order = TableOrder(300m);

            var activation = Client.ActivationActiveTag(order, 300m, DateTime.Now.AddMinutes(5));
            // A second activation on the tag makes a new payment and points the tag at it, so the
            // first payment's QR would then be refused as an inactive tag. Deactivation clears
            // that pointer.
            var second = Client.ActivationActiveTag(order, 300m, DateTime.Now.AddMinutes(5), out var error);
            var deactivation = Client.DeactivationActiveTag(order);

            var payment = _gateway.Payments[(long)activation["payment_id"]];
            Assert.Equal(("TAG-1", 300m, order.Number.ToString()), (payment.Tag, payment.Amount, payment.OrderId));
            Assert.Null(error);
            Assert.Equal("TAG-1", _gateway.Payments[(long)second["payment_id"]].Tag);
            Assert.Equal("success", (string)deactivation["result"]);
        }

        [Fact]
        public void UnknownPaymentTagIsRefused()
        {
            Settings.Default.qrcId = "TAG-2";
            var order = TableOrder(300m);

            // The overload without out is expected to throw a plain Exception carrying the
            // gateway's message. Assert.Throws matches the exact type, so a derived exception
            // fails it. The out overload gives null and the message.
            Assert.Equal("Метка не найдена", Assert.Throws<Exception>(() => Client.ActivationActiveTag(order, 300m, DateTime.Now)).Message);
            Assert.Null(Client.ActivationActiveTag(order, 300m, DateTime.Now, out var error));
            Assert.Equal("Метка не найдена", error);
        }

        [Fact]
        public void ClientInfoComesFromTheDeliveryThenTheReserveThenTheFirstCustomer()
        {
            var delivery = CourierOrder(100m, Brarovo.Front.Api.Data.Brd.DeliveryStatus.New);
            (delivery.Client, delivery.Email, delivery.Phone) = (new Client { Name = "Иван", Surname = "Петров" }, "ivan@example.com", "+79990000001");
            var reserved = TableOrder(100m);
            var guest = new Client { Name = "Анна" };
            guest.Emails.Add(new Contact { Value = "anna@example.com" });
            guest.Phones.Add(new Contact { Value = "+79990000002" });
            Host.Reserves.Add(new Reserve { Order = reserved, Client = guest });
            var customer = new Client { Name = "Олег", Surname = "Сидоров" };
            Host.Clients.Add(customer);
            var withCustomer = TableOrder(100m);
            withCustomer.CustomerIds.Add(customer.Id);
            delivery.CustomerIds.Add(customer.Id);

            // The delivery also lists the customer, yet its own client, email and phone are
            // expected to win. Names read surname then name, or the name alone. A reserve gives
            // its client's first email and phone, a customer gives only the name, and none of
            // these gives three empty strings.
            Assert.Equal(("ivan@example.com", "+79990000001", "Петров Иван"), Client.GetClientInfo(delivery));
            Assert.Equal(("anna@example.com", "+79990000002", "Анна"), Client.GetClientInfo(reserved));
            Assert.Equal(("", "", "Сидоров Олег"), Client.GetClientInfo(withCustomer));
            Assert.Equal(("", "", ""), Client.GetClientInfo(TableOrder(100m)));
        }

        [Fact]
        public void CartLinesAreRoundedToKopecksAndCartSumsTruncated()
        {
            var payment = new PayKeeperPayment();
            // The line break and the space after it are expected to go. 33.333 becomes the price
            // 33.33 and the sum 3 × 33.33 = 99.99.
            payment.UpdateFiscalCart("create", "Чай\n зелёный", 33.333m, 3);

            Assert.Equal(("Чайзелёный", 33.33m, 99.99m), ((string)payment.FiscalCart[0]["name"], (decimal)payment.FiscalCart[0]["price"], (decimal)payment.FiscalCart[0]["sum"]));
            Assert.Equal(99.99m, payment.GetFiscalCartSum(true));
            // 12.349 gives 12.34, not 12.35, so sums are cut at kopecks rather than rounded. A
            // comma works as the decimal mark, and text that is not a number gives 0.
            Assert.Equal(12.34m, payment.NormalizeSum(12.349m));
            Assert.Equal(12.34m, payment.NormalizeSum("12,349"));
            Assert.Equal(0m, payment.NormalizeSum("abc"));

            var discounted = new PayKeeperPayment();
            discounted.SetOrderTotal(250m);
            discounted.UpdateFiscalCart("create", "Чай", 100m, 3);
            // SetDiscounts fits three 100 lines (300 in all) to the total 250. 250 / 3 = 83.333
            // gives the price 83.33 and the sum 3 × 83.33 = 249.99, a kopeck short.
            discounted.SetDiscounts(true);
            Assert.Equal((83.33m, 249.99m), ((decimal)discounted.FiscalCart[0]["price"], (decimal)discounted.FiscalCart[0]["sum"]));

            discounted.SetOrderParams(250m, clientId: "O'Brien", formUrl: "/create/");
            // Attribute values are written in single quotes, so a quote inside a value must come
            // out as &#39;.
            Assert.Contains("name='clientid' value='O&#39;Brien'", discounted.GetDefaultPaymentForm("sign"));
        }

        [Fact]
        public void ServiceRefusesWithoutATokenAndFailsOnAWebPage()
        {
            // The gateway refuses the token request with 401 when the Basic credentials differ
            // from its own. The second service is expected to get a token, so admin and secret
            // must match.
            var refused = new PayKeeperApiService(_gateway.Url, "admin", "wrong");
            var service = new PayKeeperApiService(_gateway.Url, "admin", "secret");
            var invoice = Client.CreateInvoice(TableOrder(100m), 100m, DateTime.Now.AddHours(1));

            var error = Assert.Throws<Exception>(() => refused.InfoInvoiceById((long)invoice["invoice_id"]).GetAwaiter().GetResult());
            // Without returnFormat json, the /bill/ route answers with its HTML page, which the
            // service is expected to log and return as null.
            var page = service.MakeRequestAsync(HttpMethod.Get, (string)invoice["invoice_url"], new Dictionary<string, object> { { "pstype", "sbp_default" } }).GetAwaiter().GetResult();

            Assert.Equal("Unable to get auth token", error.Message);
            Assert.Null(page);
            Assert.Contains(Host.Log.Lines, l => l.Contains("Сервер вернул HTML вместо JSON"));
        }
    }
}
