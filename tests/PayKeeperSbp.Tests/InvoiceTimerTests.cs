/*
 * Runs the plug-in's periodic invoice check against a local PayKeeper gateway and a local delivery
 * cloud, and watches its effects on the host's orders, payments, log, notifications, warnings and
 * errors. The constructor sets the settings the check reads and picks the active PayKeeperSbp
 * payment type before it starts the static timer. Each test bills an order, pays by opening its QR
 * link, then polls with WaitFor, because the check acts on timer ticks and not on the test's
 * thread.
 */
using System;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.PayKeeperSbp;
using Brarovo.Front.Api.PayKeeperSbp.Models;
using Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs;
using Brarovo.Front.Api.PayKeeperSbp.Properties;
using HttpStandIns;
using Xunit;

namespace PayKeeperSbp.Tests
{
    public class InvoiceTimerTests : HostTest
    {
        private const string ApiLogin = "cloud-login";
        private readonly PayKeeperGatewayStandIn _gateway;
        private readonly DeliveryCloudStandIn _cloud;

        /// <summary>Starts the invoice check as the plug-in's start does on the main terminal.</summary>
        public InvoiceTimerTests()
        {
            _gateway = StartGateway();
            _cloud = Serve(new DeliveryCloudStandIn(new[] { ApiLogin }));
            Settings.Default.transportApiUrl = _cloud.Url;
            // The cloud issues tokens only to the logins it was built with, so the key must equal
            // ApiLogin. CloudRefusesAnUnknownApiLogin breaks this pairing to get a refusal.
            Settings.Default.transportApiKey = ApiLogin;
            Settings.Default.closeDeliveryOrder = true;
            Settings.Default.requestsTimeOut = 1;
            PayKeeperSbpPlugin.PayKeeperPaymentType = Host.GetActivePaymentTypes("PayKeeperSbp").First();
            CheckInvoicesStatusTimer.StartTimer();
        }

        /// <summary>The plug-in never stops the check; a test must, so the next test starts alone.</summary>
        public override void Dispose()
        {
            ((System.Timers.Timer)typeof(CheckInvoicesStatusTimer).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Stop();
            // The reflection above needs a private static field _timer of type
            // System.Timers.Timer. If the field is renamed, GetField gives null and disposal
            // throws.
            base.Dispose();
        }

        /// <summary>
        /// The tests take null here to mean the order is no longer tracked, while the paidOrder
        /// case expects the data kept.
        /// </summary>
        private string ExternalData(Order order) => Host.TryGetOrderExternalDataByKey(order, "PayKeeperSbp");

        /// <summary>A table order billed, paid by its QR link, then paid and closed by the check with paidOrder.</summary>
        private (Order Order, OrderToCheck Check) PaidAndClosedOrder(decimal sum)
        {
            // This stays set after the helper returns, since Settings.Default is static.
            Settings.Default.paidOrder = true;
            var order = TableOrder(sum);
            var check = Bill(order, sum);
            Open(check.QrLink);
            WaitFor(() => order.Status == OrderStatus.Closed);
            return (order, check);
        }

        [Fact]
        public void PaidTableOrderIsPaidAndClosedWithPaidOrder()
        {
            var (order, _) = PaidAndClosedOrder(500m);

            var payment = order.Payments.Single();
            Assert.Equal((500m, PayKeeperType.Id), (payment.Sum, payment.Type.Id));
            // A later tick finds the order closed and logs that it skips it. The order is expected
            // to be off the check list and out of StorageData.
            WaitFor(() => Host.Log.Lines.Any(l => l.Contains($"у закрытого заказа {order.Id}. Операция пропущена.")));
            Assert.NotNull(ExternalData(order));
            Assert.DoesNotContain(OrderExternalDataHelper.GetOrdersToCheckList(), c => c.OrderId == order.Id);
            Assert.Null(StorageData.GetData(order.Id));
        }

        [Fact]
        public void ReturnRefundsThePaymentOnTheGatewayAndStornsTheOrder()
        {
            var (order, check) = PaidAndClosedOrder(500m);

            // Returning all 500 of the 500 payment makes the gateway mark it refunded rather than
            // partially_refunded.
            new PaymentProcessor().ReturnPayment(500m, order.Id, PayKeeperType.Id, Guid.NewGuid(), null, null, null, Host.ViewManager, new PaymentDataContext());

            Assert.Equal("refunded", _gateway.Payments[check.PkPaymentId].Status);
            Assert.Contains(order.Id, PayKeeperSbpPlugin.StornedOrders);
            Assert.Empty(Host.ViewManager.Shown);
        }

        [Fact]
        public void PaidTableOrderGetsItsPaymentAndANotificationWithoutPaidOrder()
        {
            var order = TableOrder(500m);
            Open(Bill(order, 500m).QrLink);

            WaitFor(() => Host.NotificationMessages.Contains($"Поступила оплата в заказ #{order.Number}"));

            Assert.Equal(500m, order.Payments.Single().Sum);
            // Without paidOrder, the amount arrives but the order stays New.
            Assert.Equal(OrderStatus.New, order.Status);
            WaitFor(() => ExternalData(order) == null);
        }

        [Fact]
        public void PaidDeliveryOnTheWayIsDeliveredAndClosedInTheCloud()
        {
            var order = CourierOrder(450m, DeliveryStatus.OnWay);
            Open(Bill(order, 450m).QrLink);

            // The cloud records the orderId of each close request, so this waits for a close sent
            // with the order's DeliveryId.
            WaitFor(() => _cloud.ClosedDeliveries.Contains(order.DeliveryId));

            var payment = order.Payments.Single();
            Assert.Equal((450m, true), (payment.Sum, payment.IsPreliminary));
            Assert.Equal(DeliveryStatus.Delivered, order.DeliveryStatus);
            Assert.NotNull(order.ActualDeliverTime);
        }

        [Fact]
        public void PaidDeliveryNotYetOnTheWayIsWarnedAboutAndStaysTracked()
        {
            var order = CourierOrder(800m, DeliveryStatus.Waiting);
            Open(Bill(order, 450m).QrLink);

            // A later check warns again and neither adds the amount again nor closes the delivery.
            WaitFor(() => Host.Warnings.Count(w => w.StartsWith($"Не могу перевести заказ №{order.Number} в статус \"Доставлен\"\nПереведите")) >= 2);

            Assert.Equal((450m, true), (order.Payments.Single().Sum, order.Payments.Single().IsPreliminary));
            Assert.Equal(DeliveryStatus.Waiting, order.DeliveryStatus);
            Assert.NotNull(ExternalData(order));
            Assert.Empty(_cloud.ClosedDeliveries);
        }

        [Fact]
        public void OrderHeldByAnotherEditSessionGetsTheAmountOnceItIsFree()
        {
            var order = TableOrder(800m);
            var check = Bill(order, 500m);
            order.Locked = true;
            Open(check.QrLink);

            // The locked order is expected to draw this error and get no payment until it is
            // unlocked.
            WaitFor(() => Host.Errors.Contains($"Не могу добавить внешний платеж PayKeeper, необходимо выйти из заказа {order.Number}"));
            // Later ticks come while the first one waits for the order.
            System.Threading.Thread.Sleep(2500);
            order.Locked = false;
            WaitFor(() => Host.NotificationMessages.Contains($"Поступила оплата в заказ #{order.Number}"));
            // Lets further ticks run after the payment lands; a second addition would show as a
            // larger sum or a second item.
            System.Threading.Thread.Sleep(3500);

            Assert.Equal(500m, order.Payments.Single().Sum);
        }

        [Fact]
        public void ExistingPayKeeperPaymentIsRaisedByTheInvoiceAmount()
        {
            var order = TableOrder(800m);
            // The invoice amount is expected to raise this payment to 300 + 500 = 800 rather than
            // add a second one.
            order.Payments.Add(new PaymentItem { Type = PayKeeperType, Sum = 300m });
            Open(Bill(order, 500m).QrLink);

            WaitFor(() => Host.NotificationMessages.Contains($"Поступила оплата в заказ #{order.Number}"));

            Assert.Equal(800m, order.Payments.Single().Sum);
        }

        [Fact]
        public void ExpiredInvoiceIsReportedAndNoLongerTracked()
        {
            var order = TableOrder(300m);
            // An expiry a minute in the past makes the gateway report the unpaid invoice as
            // expired, since it is still created and its expiry lies before now.
            Bill(order, 300m, DateTime.Now.AddMinutes(-1));

            WaitFor(() => Host.Errors.Contains($"Счет на оплату заказа {order.Number} был отменен в PayKeeper. Отмените оплату и сформируйте QR-код заново."));

            WaitFor(() => ExternalData(order) == null);
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void CloudRefusesAnUnknownApiLogin()
        {
            using (var cloud = new DeliveryCloudStandIn(new[] { "another-login" }))
            {
                Settings.Default.transportApiUrl = cloud.Url;

                // The cloud answers 401 with the errorDescription "Login cloud-login is not
                // authorized.", which is expected as the inner message. The constructor asks for
                // the token itself.
                var error = Assert.Throws<AggregateException>(() => new TransportApiClient());

                Assert.Equal($"Login {ApiLogin} is not authorized.", error.InnerException.Message);
            }

            // A token address that refuses in other words (here the gateway's) fails at once.
            Settings.Default.transportApiUrl = _gateway.Url;
            // The gateway has no access_token route, so it answers this POST with its own 401 or
            // 404 body, which has no errorDescription. Wait bounds the test at 10 seconds; on a
            // timeout it returns false without throwing, and the assert fails.
            var refused = Assert.Throws<AggregateException>(() => System.Threading.Tasks.Task.Run(() => new TransportApiClient()).Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("An error occurred while trying to get a _token.", refused.InnerException.Message);
        }
    }
}
