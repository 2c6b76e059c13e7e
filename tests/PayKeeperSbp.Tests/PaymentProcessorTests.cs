/*
 * Tests the payment processor's refund, silent-pay and payment-added paths against a gateway
 * started for each test. Each test builds orders with the base class helpers and queues the
 * cashier's popup answers on Host.ViewManager.Answers. It then calls the processor and checks the
 * popups recorded in Shown, the gateway's payment state, PayKeeperSbpPlugin.StornedOrders and
 * StorageData. The refund tests depend on the order of the queued answers, because each refused
 * refund takes one answer: Yes retries, while No or Cancel ends the loop.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.PayKeeperSbp;
using HttpStandIns;
using Xunit;

namespace PayKeeperSbp.Tests
{
    public class PaymentProcessorTests : HostTest
    {
        /// <summary>
        /// The exact text shown when a refused refund is handed to the cashier; the test compares
        /// it whole against the last popup.
        /// </summary>
        private const string ManualRefund = "PayKeeperSbp: Возврат средств через PayKeeper отменен. Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.";
        private readonly PayKeeperGatewayStandIn _gateway;
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own processor
        /// and gateway.
        /// </summary>
        private readonly PaymentProcessor _processor = new PaymentProcessor();

        public PaymentProcessorTests()
        {
            _gateway = StartGateway();
        }

        /// <summary>A table order whose bill was paid by its QR.</summary>
        private (Guid OrderId, long PaymentId) PaidOrder(decimal sum)
        {
            var order = TableOrder(sum);
            var check = Bill(order, sum);
            // Opening the QR link is what makes the gateway mark the payment paid; the returned
            // payment id indexes _gateway.Payments.
            Open(check.QrLink);
            return (order.Id, check.PkPaymentId);
        }

        /// <summary>
        /// Refunds through the PayKeeper type with a fresh id on every call, so only the sum, the
        /// order and the popup answers vary between tests.
        /// </summary>
        private void Return(decimal sum, Guid? orderId)
            => _processor.ReturnPayment(sum, orderId, PayKeeperType.Id, Guid.NewGuid(), null, null, null, Host.ViewManager, new PaymentDataContext());

        [Fact]
        public void RefusedRefundIsTriedAgainOnYesAndLeftToTheCashierOnNo()
        {
            var (orderId, paymentId) = PaidOrder(500m);
            Host.ViewManager.Answers.Enqueue((bool?)true);
            Host.ViewManager.Answers.Enqueue((bool?)false);

            // Trace: 500 was paid, so the 900 refund is refused. The first fail popup takes Yes
            // and retries, the second takes No, and the manual-refund message follows, giving
            // three popups.
            Return(900m, orderId);

            var shown = Host.ViewManager.Shown.ToList();
            Assert.Equal(3, shown.Count);
            Assert.All(shown.Take(2), popup => Assert.Contains("Cтатус операции: fail", popup));
            Assert.Equal(ManualRefund, shown[2]);
            // Nothing was refunded, so the gateway still reports the payment as success.
            Assert.Equal("success", _gateway.Payments[paymentId].Status);
            // A refund handed to the cashier still counts the order as storned.
            Assert.Contains(orderId, PayKeeperSbpPlugin.StornedOrders);
        }

        [Fact]
        public void RefundThatGoesThroughOnRetryIsMadeOnce()
        {
            var order = TableOrder(500m);
            var check = Bill(order, 500m);

            // The refund is refused while the QR is unpaid; the customer pays before "Да".
            _processor.ReturnPayment(200m, order.Id, PayKeeperType.Id, Guid.NewGuid(), null, null, null, new PayThenRetry(check.QrLink), new PaymentDataContext());

            // Refunded equals 200 and not 400, which shows that the successful retry ends the loop
            // instead of refunding a second time.
            Assert.Equal(200m, _gateway.Payments[check.PkPaymentId].Refunded);
        }

        /// <summary>The cashier answers "Да" once the QR link has been paid.</summary>
        private sealed class PayThenRetry : Brarovo.Front.Api.UI.IViewManager
        {
            private readonly string _qrLink;
            public PayThenRetry(string qrLink) => _qrLink = qrLink;
            public bool? ShowYesNoCancelPopup(string title, string message)
            {
                // Paying inside the popup means the gateway already holds a paid payment when the
                // processor retries.
                Open(_qrLink);
                return true;
            }
            public void ShowOkPopup(string title, string message, string okButtonText = "OK") { }
            /// <summary>
            /// Throws so that any unexpected OK/Cancel or chooser prompt fails the test.
            /// </summary>
            public bool ShowOkCancelPopup(string title, string message, string buttonOkText = "OK", string buttonCancelText = "Отмена") => throw new NotSupportedException();
            public void ShowErrorPopup(string message) { }
            public int ShowChooserPopup(string title, System.Collections.Generic.IReadOnlyList<string> items, int selectedIndex, Brarovo.Front.Api.UI.ButtonWidth buttonWidth) => throw new NotSupportedException();
            public void ChangeProgressBarMessage(string message) { }
            public void NavigateToOrderAfterOperation(Brarovo.Front.Api.Data.Orders.IOrder order) { }
        }

        [Fact]
        public void RefusedRefundIsCancelledOnCancel()
        {
            var (orderId, _) = PaidOrder(500m);
            // A null answer stands for Cancel: the processor throws, and unlike No it leaves the
            // order out of StornedOrders.
            Host.ViewManager.Answers.Enqueue((bool?)null);

            Assert.Throws<OperationCanceledException>(() => Return(900m, orderId));
            Assert.DoesNotContain(orderId, PayKeeperSbpPlugin.StornedOrders);
        }

        [Fact]
        public void WithoutAStoredPaymentOrAnOrderIdTheCashierRefundsByHand()
        {
            var unbilled = TableOrder(300m);

            // The unbilled order has no stored payment, so its message includes the order number;
            // the second call has no order id, so its message has none.
            _processor.ReturnPaymentWithoutOrder(300m, unbilled.Id, PayKeeperType.Id, null, null, null, Host.ViewManager);
            Return(300m, null);

            Assert.Equal(new[]
            {
                $"PayKeeperSbp: Ошибка при возврате оплаты по заказу({unbilled.Number}). Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.",
                "PayKeeperSbp: Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.",
            }, Host.ViewManager.Shown);
            Assert.Contains(unbilled.Id, PayKeeperSbpPlugin.StornedOrders);
            // Neither call reaches the gateway's reverse endpoint; only the unbilled order, which
            // had an id, is storned.
            Assert.DoesNotContain(Host.Log.Lines, l => l.Contains("/change/payment/reverse/"));
        }

        [Fact]
        public void PaysSilentlyOnlyWithStoredDataAndOffThePayScreen()
        {
            var orderId = Guid.NewGuid();
            // Without a stored PayKeeperData record for the order, silent payment is refused.
            Assert.False(_processor.CanPaySilently(100m, orderId, PayKeeperType.Id, null));

            StorageData.AddData(new PayKeeperData { orderId = orderId, sum = 100m });
            Assert.True(_processor.CanPaySilently(100m, orderId, PayKeeperType.Id, null));
            try
            {
                // Even with stored data, silent payment is refused while the pay screen is
                // current.
                PayKeeperSbpPlugin.CurrentScreen = new OrderPayScreen();
                Assert.False(_processor.CanPaySilently(100m, orderId, PayKeeperType.Id, null));
            }
            finally
            {
                // CurrentScreen is static, so it is reset in finally to keep later tests off the
                // pay screen.
                PayKeeperSbpPlugin.CurrentScreen = null;
            }
        }

        [Fact]
        public void AddedPaymentTakesTheStoredSumOrTheOrderSum()
        {
            var stored = TableOrder(1000m);
            var unstored = TableOrder(700m);
            var payments = new[] { stored, unstored }.Select(o =>
            {
                // Both payments start at 1 so that any later sum must come from OnPaymentAdded.
                var payment = new PaymentItem { Type = PayKeeperType, Sum = 1m };
                o.Payments.Add(payment);
                return payment;
            }).ToArray();
            // Only the first order has a stored sum: it gets 600 instead of its 1000 order sum,
            // and the second falls back to its order sum of 700.
            StorageData.AddData(new PayKeeperData { orderId = stored.Id, sum = 600m });

            _processor.OnPaymentAdded(stored, payments[0], null, Host, null, Host.ViewManager, null);
            _processor.OnPaymentAdded(unstored, payments[1], null, Host, null, Host.ViewManager, null);

            Assert.Equal(600m, payments[0].Sum);
            Assert.Equal(700m, payments[1].Sum);
        }
    }
}
