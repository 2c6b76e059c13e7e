using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.PayKeeperSbp;
using Brarovo.Front.Api.PayKeeperSbp.Models;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper;
using Brarovo.Front.Api.PayKeeperSbp.Properties;
using HttpStandIns;
using Xunit;

// The tests share static state: PluginContext, Settings and the plug-in's stores.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PayKeeperSbp.Tests
{
    /// <summary>
    /// Each test gets a fresh host stand-in, set up as the POS is for the plug-in: the main
    /// terminal, the PayKeeperSbp payment type and the user with the plug-in's PIN.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private static long _lastOrderNumber;
        private readonly List<IDisposable> _servers = new List<IDisposable>();
        protected readonly FrontHost Host;
        protected readonly PaymentType PayKeeperType = new PaymentType { Name = "СБП PayKeeper", PaymentSystemKey = "PayKeeperSbp" };

        protected HostTest()
        {
            Settings.Default.Reload();
            Host = new FrontHost(Path.Combine(Path.GetTempPath(), "PayKeeperSbp.Tests", Guid.NewGuid().ToString("N")));
            Host.HostTerminal = new Terminal { Name = "Касса 1", IsMainTerminal = true };
            Host.Terminals.Add(Host.HostTerminal);
            Host.PaymentTypes.Add(PayKeeperType);
            Host.Users.Add(new User { Name = "PayKeeper", Pin = Settings.Default.iikoUserPin });
        }

        protected T Serve<T>(T server) where T : IDisposable
        {
            _servers.Add(server);
            return server;
        }

        /// <summary>Starts the gateway stand-in and points the plug-in's client at it.</summary>
        protected PayKeeperGatewayStandIn StartGateway(params string[] tags)
        {
            var gateway = Serve(new PayKeeperGatewayStandIn("admin", "secret", tags));
            Settings.Default.PAYKEEPER_LK_URL = gateway.Url;
            Settings.Default.PAYKEEPER_LK_USER = "admin";
            Settings.Default.PAYKEEPER_LK_PASS = "secret";
            PayKeeperSbpPlugin.PayKeeperClient = new PayKeeperApiClient();
            return gateway;
        }

        /// <summary>Starts the customer screen stand-in and points the plug-in's web screen at it.</summary>
        protected CustomerScreenStandIn StartCustomerScreen()
        {
            var screen = Serve(new CustomerScreenStandIn());
            Settings.Default.qrDisplayType = 2;
            Settings.Default.customerQrUrl = screen.Url.TrimEnd('/');
            Settings.Default.customerQrType = "qr";
            return screen;
        }

        protected Order TableOrder(decimal sum) => Host.Add(new Order
        {
            Number = Interlocked.Increment(ref _lastOrderNumber),
            ResultSum = sum,
            OrderType = new OrderType { Name = "Зал", OrderServiceType = OrderServiceTypes.Common },
        });

        protected DeliveryOrder CourierOrder(decimal sum, DeliveryStatus status) => Host.Add(new DeliveryOrder
        {
            Number = Interlocked.Increment(ref _lastOrderNumber),
            ResultSum = sum,
            DeliveryStatus = status,
            OrderType = new OrderType { Name = "Доставка", OrderServiceType = OrderServiceTypes.DeliveryByCourier },
        });

        /// <summary>
        /// Bills the order on the gateway as the bill-cheque hook does (an invoice and, while it
        /// can be paid, its SBP QR) and stores the OrderToCheck on the order.
        /// </summary>
        protected OrderToCheck Bill(Order order, decimal sum, DateTime? expiry = null)
        {
            var client = PayKeeperSbpPlugin.PayKeeperClient;
            var invoice = client.CreateInvoice(order, sum, expiry ?? DateTime.Now.AddHours(1));
            long paymentId = 0;
            string qrCode = "", qrLink = "";
            if (expiry == null)
            {
                var qr = client.CreateQrCode((string)invoice["invoice_url"], new Dictionary<string, object> { { "pstype", "sbp_default" }, { "returnFormat", "json" } });
                (paymentId, qrCode, qrLink) = ((long)qr["payment_id"], (string)qr["qr_code"], (string)qr["qr_link"]);
            }
            var check = new OrderToCheck(order.Id, order.Number, sum, paymentId, qrCode, qrLink, (long)invoice["invoice_id"], (string)invoice["invoice_url"]);
            Assert.True(OrderExternalDataHelper.TryAddOrUpdate(order, check, Host, out var error), error);
            return check;
        }

        /// <summary>Opens a link as the customer's phone does, e.g. a QR link to pay it.</summary>
        protected static string Open(string url)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return web.DownloadString(url);
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(seconds))
                    throw new TimeoutException("The condition was not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        public virtual void Dispose() => _servers.ForEach(s => s.Dispose());
    }
}
