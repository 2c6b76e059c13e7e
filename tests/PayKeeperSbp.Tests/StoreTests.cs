/*
 * Tests the stores the plug-in keeps: receipt QR markup built from settings, OrderToCheck records
 * held on the order through OrderExternalDataHelper, and PayKeeperData records in the ListStorage
 * behind StorageData. The OrderExternalDataHelper test also shows a deletion waiting on a locked
 * order while another order is open for editing. The StorageData tests fix the lookup rules: find
 * the latest record for an order, optionally of a given status, and remove all of an order's
 * records.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.PayKeeperSbp;
using Brarovo.Front.Api.PayKeeperSbp.Models;
using Brarovo.Front.Api.PayKeeperSbp.Properties;
using Xunit;

namespace PayKeeperSbp.Tests
{
    public class StoreTests : HostTest
    {
        [Fact]
        public void ReceiptMarkupIsBuiltFromTheSettings()
        {
            Settings.Default.qrSizeBefore = "f2";
            Settings.Default.qrTextBefore = "Оплатите по QR";
            Settings.Default.qrSizeAfter = "f0";
            Settings.Default.qrTextAfter = "Спасибо";

            // Each size setting becomes the element name that wraps its text, so f2 wraps the text
            // before the qrcode element and f0 the text after it, all inside doc/center.
            var doc = PayKeeperSbpPlugin.CreateXElementQR("https://qr.example/pay/1");

            Assert.Equal("<doc><center><f2>Оплатите по QR</f2><qrcode size=\"small\" correction=\"medium\">https://qr.example/pay/1</qrcode><f0>Спасибо</f0></center></doc>",
                doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        }

        [Fact]
        public void OrderToCheckIsStoredOnTheOrderReadBackAndDeleted()
        {
            var order = TableOrder(1500m);
            var check = new OrderToCheck(order.Id, order.Number, 1500m, 77, "code", "link", 55, "url");

            // Returns success, and otherwise an error message that the assertion shows.
            Assert.True(OrderExternalDataHelper.TryAddOrUpdate(order, check, Host, out var error), error);

            // The payment number 77 and the invoice id 55 come back from their constructor
            // positions; after deletion the payment number reads 0.
            Assert.Equal(55, OrderExternalDataHelper.GetOrderToCheck(order.Id).PkInvoiceId);
            Assert.Equal(77, OrderExternalDataHelper.GetOrderPaymentNumber(order.Id));
            Assert.Equal(1500m, OrderExternalDataHelper.GetOrderResultSum(order.Id));
            OrderExternalDataHelper.DeleteOrderInfo(order.Id);
            Assert.Null(OrderExternalDataHelper.GetOrderToCheck(order.Id));
            Assert.Equal(0, OrderExternalDataHelper.GetOrderPaymentNumber(order.Id));

            // Held by another edit session while another order is open on the screen: that
            // order keeps its data, and the deletion waits until the order is free.
            var onScreen = TableOrder(200m);
            OrderExternalDataHelper.TryAddOrUpdate(onScreen, new OrderToCheck(onScreen.Id, onScreen.Number, 200m, 0, "", "", 66, ""), Host, out _);
            OrderExternalDataHelper.TryAddOrUpdate(order, check, Host, out _);
            (Host.EditedOrderId, order.Locked) = (onScreen.Id, true);
            // Runs on a separate task because the deletion blocks while the order is locked.
            var deletion = System.Threading.Tasks.Task.Run(() => OrderExternalDataHelper.DeleteOrderInfo(order.Id));
            System.Threading.Thread.Sleep(1000);
            // While the deletion waits, the order being edited keeps its record.
            Assert.NotNull(OrderExternalDataHelper.GetOrderToCheck(onScreen.Id));
            order.Locked = false;
            // Unlocking lets the waiting deletion finish within ten seconds.
            Assert.True(deletion.Wait(TimeSpan.FromSeconds(10)));
            Assert.Null(OrderExternalDataHelper.GetOrderToCheck(order.Id));
        }

        [Fact]
        public void OrdersToCheckLeaveOutStornedAndClosedOrders()
        {
            var open = TableOrder(100m);
            var storned = TableOrder(200m);
            var closed = TableOrder(300m);
            foreach (var order in new[] { open, storned, closed })
                OrderExternalDataHelper.TryAddOrUpdate(order, new OrderToCheck(order.Id, order.Number, order.ResultSum, 0, "", "", 1, ""), Host, out _);
            PayKeeperSbpPlugin.StornedOrders.Add(storned.Id);
            closed.Status = OrderStatus.Closed;

            // Orders in StornedOrders and closed orders are left out; only the open order is still
            // checked.
            Assert.Equal(new[] { open.Id }, OrderExternalDataHelper.GetOrdersToCheckList().Select(x => x.OrderId));
        }

        [Fact]
        public void PayKeeperDataSurvivesAReloadFromTheDataFolder()
        {
            var orderId = Guid.NewGuid();
            StorageData.AddData(new PayKeeperData { orderId = orderId, sum = 10m });
            // The record returned by GetData is changed in place, and Save writes that change to
            // the file.
            StorageData.GetData(orderId).prepayment = true;
            StorageData.Save();

            // A new ListStorage over the same file reads the saved sum and the prepayment flag
            // back.
            var reloaded = new ListStorage<PayKeeperData>(StorageData.FileName).GetData(orderId);

            Assert.Equal(10m, reloaded.sum);
            Assert.True(reloaded.prepayment);
        }

        [Fact]
        public void LatestRecordIsFoundByOrderAndStatusAndAllOfTheOrdersRecordsAreRemoved()
        {
            var orderId = Guid.NewGuid();
            StorageData.AddData(new PayKeeperData { orderId = orderId, status = OrderStatusEnum.PAID, sum = 1m });
            StorageData.AddData(new PayKeeperData { orderId = orderId, status = OrderStatusEnum.PAID, sum = 2m });
            StorageData.AddData(new PayKeeperData { orderId = orderId, status = OrderStatusEnum.NEW, sum = 3m });

            // With a status, the latest record of that status wins (2, not 1); without one, the
            // latest of all (3); a status with no record gives null.
            Assert.Equal(2m, StorageData.GetData(orderId, OrderStatusEnum.PAID).sum);
            Assert.Equal(3m, StorageData.GetData(orderId).sum);
            Assert.Null(StorageData.GetData(orderId, OrderStatusEnum.CANCELED));

            // RemoveData drops every record of the order, whatever its status.
            StorageData.RemoveData(orderId);
            Assert.Null(StorageData.GetData(orderId));
            Assert.Null(StorageData.GetData(orderId, OrderStatusEnum.PAID));
        }
    }
}
