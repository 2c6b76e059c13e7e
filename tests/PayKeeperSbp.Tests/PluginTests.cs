/*
 * Exercises the plug-in's precheque QR billing and its handling of order change events, with the
 * gateway and the customer screen started for each test. The constructor turns on QR printing on
 * precheques at BeforeHeader before it creates the plug-in, so the QR appears in the BeforeHeader
 * markup that BillCheque returns. Stored PayKeeperData records, looked up by order and status,
 * follow a QR from NEW to CANCELED.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.PayKeeperSbp;
using Brarovo.Front.Api.PayKeeperSbp.Properties;
using HttpStandIns;
using Xunit;

namespace PayKeeperSbp.Tests
{
    /// <summary>
    /// The plug-in instance as the host creates it; under Mono its constructor stops at the WPF
    /// dispatcher and logs it, and the instance is still there to call.
    /// </summary>
    public class PluginTests : HostTest
    {
        private readonly PayKeeperGatewayStandIn _gateway;
        private readonly CustomerScreenStandIn _screen;
        private readonly PayKeeperSbpPlugin _plugin;

        public PluginTests()
        {
            _gateway = StartGateway();
            _screen = StartCustomerScreen();
            // Settings.Default is shared, so each test sets the values it relies on.
            Settings.Default.printOnPrecheque = true;
            Settings.Default.qrLocation = "BeforeHeader";
            _plugin = new PayKeeperSbpPlugin();
        }

        [Fact]
        public void BillChequeIssuesAQrReusesItForTheSameSumAndReplacesItWhenTheSumChanges()
        {
            var order = TableOrder(400m);

            var first = _plugin.BillCheque(order.Id);

            // The first bill stores a NEW record for 400, issues one invoice for 400, puts its
            // link in the qrcode element and sends 400 to the customer screen.
            var stored = StorageData.GetData(order.Id);
            Assert.Equal((OrderStatusEnum.NEW, 400m), (stored.status, stored.sum));
            Assert.Equal(400m, _gateway.Invoices.Values.Single().PayAmount);
            Assert.Equal(stored.response.qr_link, first.BeforeHeader.Descendants("qrcode").Single().Value);
            Assert.Equal(400m, (decimal)_screen.Shown["sum"]);

            // Billing again for the same sum returns the stored link and issues no second invoice.
            var again = _plugin.BillCheque(order.Id);
            Assert.Equal(stored.response.qr_link, again.BeforeHeader.Descendants("qrcode").Single().Value);
            Assert.Single(_gateway.Invoices);

            // Changing the sum to 450 cancels the stored record and issues a new invoice, so a NEW
            // record with a different link takes its place.
            order.ResultSum = 450m;
            var changed = _plugin.BillCheque(order.Id);

            Assert.Equal(OrderStatusEnum.CANCELED, stored.status);
            var replaced = StorageData.GetData(order.Id, OrderStatusEnum.NEW);
            Assert.Equal(450m, replaced.sum);
            Assert.NotEqual(stored.response.qr_link, replaced.response.qr_link);
            Assert.Equal(replaced.response.qr_link, changed.BeforeHeader.Descendants("qrcode").Single().Value);
            Assert.Equal(2, _gateway.Invoices.Count);
        }

        [Fact]
        public void ClosedOrderHidesTheQrAndDeletedOrderLosesItsStoredData()
        {
            var closed = TableOrder(300m);
            _plugin.BillCheque(closed.Id);
            Assert.NotNull(_screen.Shown);
            var deleted = TableOrder(200m);
            StorageData.AddData(new PayKeeperData { orderId = deleted.Id, sum = 200m });

            closed.Status = OrderStatus.Closed;
            // A Changed event for a closed order hides the QR on the customer screen.
            _plugin.OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Changed, closed));
            deleted.Status = OrderStatus.Deleted;
            // A Removed event for a deleted order removes its stored PayKeeperData.
            _plugin.OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Removed, deleted));

            Assert.Null(_screen.Shown);
            Assert.Null(StorageData.GetData(deleted.Id));
            // Closing an order hides its QR but keeps its stored data.
            Assert.NotNull(StorageData.GetData(closed.Id));
        }
    }
}
