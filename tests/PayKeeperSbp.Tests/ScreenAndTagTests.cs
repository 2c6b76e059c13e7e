/*
 * Covers showing and hiding the payment QR on the customer screen, and the active-tag flow in
 * which ActiveTagTimerManager checks the gateway for a tag payment and reports the result through
 * callbacks. The screen tests read Shown, the last payload the screen received, which is null once
 * the QR is hidden. The tag tests activate the tag through PayKeeperSbpPlugin.PayKeeperClient,
 * start a check for the order, pay by opening the link and wait for a callback, because the
 * checking runs on timers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.PayKeeperSbp;
using Brarovo.Front.Api.PayKeeperSbp.Models;
using Brarovo.Front.Api.PayKeeperSbp.Properties;
using HttpStandIns;
using Xunit;

namespace PayKeeperSbp.Tests
{
    public class CustomerScreenTests : HostTest
    {
        private readonly CustomerScreenStandIn _screen;

        public CustomerScreenTests()
        {
            _screen = StartCustomerScreen();
            // Both settings appear in the payload: hideAdvertise as its flag and qrTextBefore as
            // its text.
            Settings.Default.hideAdvertise = true;
            Settings.Default.qrTextBefore = "Оплатите по QR";
        }

        [Fact]
        public void QrIsShownOnTheCustomerScreenAsAGifAndHidden()
        {
            // Show sends type qr, the text, the sum, the hideAdvertise flag and the QR image as a
            // GIF data URI.
            Helper.Show("https://qr.nspk.ru/AD10001", 150.5m);

            var shown = _screen.Shown;
            Assert.Equal(("qr", "Оплатите по QR", 150.5m, true), ((string)shown["type"], (string)shown["text"], (decimal)shown["sum"], (bool)shown["hideAdvertise"]));
            var image = (string)shown["image"];
            Assert.StartsWith("data:image/gif;base64,", image);
            // Decodes the base64 after the prefix and checks that the bytes really are a GIF, not
            // just that the prefix says so.
            using (var gif = Image.FromStream(new MemoryStream(Convert.FromBase64String(image.Substring("data:image/gif;base64,".Length)))))
                Assert.Equal(ImageFormat.Gif, gif.RawFormat);

            Helper.Hide();
            Assert.Null(_screen.Shown);
        }

        [Fact]
        public void WithTheScreenDownShowOnlyLogs()
        {
            // Shutting the screen down makes Show's request fail.
            _screen.Dispose();

            Helper.Show("https://qr.nspk.ru/AD10001", 150.5m);

            // The failure is logged as an error together with the WebException, and nothing is
            // added to Host.Warnings or Host.Errors.
            Assert.Contains(Host.Log.Lines, l => l.Contains("ERROR") && l.Contains("WebException"));
            Assert.Empty(Host.Warnings);
            Assert.Empty(Host.Errors);
        }
    }

    public class PaymentTagTests : HostTest
    {
        private readonly PayKeeperGatewayStandIn _gateway;

        public PaymentTagTests()
        {
            // The gateway's tag and qrcId are the same, so activation addresses the tag the
            // gateway knows.
            _gateway = StartGateway("TAG-1");
            Settings.Default.qrcId = "TAG-1";
            Settings.Default.activeTagCheckInterval = 1;
            // Set so that a received tag payment gets the PayKeeper type.
            PayKeeperSbpPlugin.PayKeeperPaymentType = PayKeeperType;
        }

        public override void Dispose()
        {
            // The timers are held by a static manager, so they are stopped before the base cleanup
            // to keep them from checking after the test.
            ActiveTagTimerManager.StopAllTimers();
            base.Dispose();
        }

        /// <summary>Activates the tag for the order and starts checking its payment, as the tag button does.</summary>
        private string Activate(Order order, Action<Guid> received, Action<string> failed)
        {
            // The activation expires five minutes from now; its response supplies the payment_id
            // to check and the qr_link to pay.
            var activation = PayKeeperSbpPlugin.PayKeeperClient.ActivationActiveTag(order, order.ResultSum, DateTime.Now.AddMinutes(5));
            // Adapts the manager's callbacks to the test's own, dropping the view manager
            // argument.
            ActiveTagTimerManager.StartPaymentCheck(order.Id, (long)activation["payment_id"], Host, Host.ViewManager,
                (id, vm) => received(id), (id, vm, message) => failed(message));
            return (string)activation["qr_link"];
        }

        [Fact]
        public void PaidTagPaymentIsAddedToTheOrder()
        {
            var table = TableOrder(300m);
            var delivery = CourierOrder(450m, DeliveryStatus.OnWay);
            var received = new System.Collections.Concurrent.ConcurrentBag<Guid>();

            Open(Activate(table, received.Add, m => { }));
            WaitFor(() => received.Contains(table.Id));
            Open(Activate(delivery, received.Add, m => { }));
            WaitFor(() => received.Contains(delivery.Id));

            var tablePayment = table.Payments.Single();
            // A table order gets a final payment, while a courier order on its way gets a
            // preliminary one.
            Assert.Equal((300m, PayKeeperType.Id, false), (tablePayment.Sum, tablePayment.Type.Id, tablePayment.IsPreliminary));
            var deliveryPayment = delivery.Payments.Single();
            Assert.Equal((450m, PayKeeperType.Id, true), (deliveryPayment.Sum, deliveryPayment.Type.Id, deliveryPayment.IsPreliminary));
            // Once the payment is received, the order is no longer being checked.
            Assert.False(ActiveTagTimerManager.IsOrderBeingChecked(table.Id));
        }

        [Fact]
        public void FailedTagPaymentCallsTheErrorCallback()
        {
            var order = TableOrder(300m);
            string error = null;

            // Opening the link with decline=1 makes the payment fail, so only the error callback
            // runs and no payment is added.
            Open(Activate(order, id => { }, m => error = m) + "?decline=1");

            WaitFor(() => error != null);
            Assert.Equal("Оплата отменена или не состоялась", error);
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void StoppedTimersCheckNoMore()
        {
            var order = TableOrder(300m);
            var received = false;
            var link = Activate(order, id => received = true, m => { });
            Assert.True(ActiveTagTimerManager.IsOrderBeingChecked(order.Id));

            // The timers are stopped before paying, so the paid link is never picked up.
            ActiveTagTimerManager.StopAllTimers();
            Open(link);
            // The sleep leaves room for a check that would still be pending; none runs, so there
            // is no callback and no payment.
            Thread.Sleep(2500);

            Assert.False(ActiveTagTimerManager.IsOrderBeingChecked(order.Id));
            Assert.False(received);
            Assert.Empty(order.Payments);
        }
    }
}
