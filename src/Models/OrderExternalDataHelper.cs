/*
 * Keeps a per-order JSON record of an OrderToCheck under the external data key "PayKeeperSbp" and
 * reads it back. Writers delete any existing record, then add the new one, and re-read the order
 * by id before each change. The async TryAddOrUpdate retries while the order is in use; the
 * overload taking an IOperationService makes a single attempt. GetOrdersToCheckList collects the
 * records of open orders and drops any whose stored order id does not match. DeleteOrderInfo
 * removes a record and falls back to the order open on screen when it is locked; the single-value
 * getters return 0 or null both when no record exists and when reading fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;

namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    public class OrderExternalDataHelper
    {
        /// <summary>
        /// Authenticated once, when the class is first used, with the PIN from settings; every add
        /// and delete in this class passes these credentials.
        /// </summary>
        private static readonly Data.Security.ICredentials _credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin);

        /// <summary>
        /// Returns true once the record is written, and false for a null order or any failure other
        /// than the order being in use. onOperation gets the order id on success; onError gets
        /// Guid.Empty for a null order, otherwise the order id and the exception message.
        /// </summary>
        public static async Task<bool> TryAddOrUpdate(IOrder order, OrderToCheck newOrderToCheck, Action<Guid> onOperation = null, Action<Guid, string> onError = null)
        {
            // Every call waits 5 seconds before its first attempt, even when the order is free.
            await Task.Delay(5000);

            var retry = false;

            do
            {
                retry = false;
                try
                {

                    if (order == null)
                    {
                        PluginContext.Log.Info("Error order null");
                        onError?.Invoke(Guid.Empty, "Error order null");
                        return false;
                    }

                    // An existing record is deleted first, so the add below starts from an order
                    // without this key.
                    if (GetOrderToCheck(order.Id) != null)
                    {
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        PluginContext.Operations.DeleteOrderExternalData("PayKeeperSbp", order, _credentials);

                        PluginContext.Log.Info($"DeleteOrderExternalData order #{order.Number} (ID {order.Id})");
                    }

                    // Re-read by id before adding, so the add works on the current copy of the
                    // order rather than the one passed in or the one read before the delete.
                    order = PluginContext.Operations.GetOrderById(order.Id);

                    var info = JsonConvert.SerializeObject(newOrderToCheck);
                    var externalData = new ExternalDataItem(info, true);
   
                    PluginContext.Operations.AddOrderExternalData("PayKeeperSbp", externalData, order, _credentials);

                    PluginContext.Log.Info($"AddOrderExternalData order #{newOrderToCheck.OrderNumber} (ID {newOrderToCheck.OrderId})");

                    onOperation?.Invoke(order.Id);

                    return true;
                }
                catch (EntityAlreadyInUseException)
                {
                    // An order being edited elsewhere is not treated as a failure: the loop waits
                    // 5 seconds and tries again, with no limit on attempts.
                    PluginContext.Log.Warn($"Could not add order #{order.Number} (ID {order.Id}) data, order is being edited, next attempt in 5 seconds");
                    await Task.Delay(5000);
                    retry = true;
                }
                catch (Exception ex)
                {
                    // Closed and deleted orders are recognised only by the message text and logged
                    // at lower levels; both still report false through onError.
                    if (ex.Message.Contains("Cannot update public external data for closed order"))
                    {
                        PluginContext.Log.Warn($"Не удалось изменить внешние данные PayKeeper: заказа {order.Number} ({order.Id}) был закрыт.");
                    }
                    else if (ex.Message.Contains("Cannot change external data of deleted order"))
                    {
                        PluginContext.Log.Info($"Не удалось удалить внешние данные PayKeeper: заказ {order.Number} ({order.Id}) был удален.");
                    }
                    else
                    {
                        PluginContext.Log.Error($"Ошибка при удалении данных PayKeeper для заказа {order.Number} ({order.Id}): {ex}");
                    }
                    onError?.Invoke(order.Id, ex.Message ?? "");
                    return false;
                }
            } while (retry);

            return false;
        }

        /// <summary>
        /// Builds the list from open orders in status New or Bill whose id is not in
        /// PayKeeperSbpPlugin.StornedOrders; orders without a record are skipped.
        /// </summary>
        public static List<OrderToCheck> GetOrdersToCheckList()
        {
            var ordersToCheck = new List<OrderToCheck>();
            var openOrders = PluginContext.Operations
                .GetOrders(false, false)
                .Where(order => !PayKeeperSbpPlugin.StornedOrders.Contains(order.Id) && 
                    (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill));

            foreach (var openOrder in openOrders)
            {
                try
                {
                    var jsonString = PluginContext.Operations.TryGetOrderExternalDataByKey(openOrder, "PayKeeperSbp");
                    if (string.IsNullOrEmpty(jsonString))
                    {
                        continue;
                    }

                    var orderToCheck = JsonConvert.DeserializeObject<OrderToCheck>(jsonString);
                    // A record naming another order is deleted from this order and left out of the
                    // list.
                    if (openOrder.Id != orderToCheck.OrderId)
                    {
                        PluginContext.Log.Error($"Удаляем несоответствующие данные заказа {openOrder.Number} ({openOrder.Id}): {orderToCheck.OrderId}");
                        DeleteOrderInfo(openOrder.Id);
                        continue;
                    }
                    ordersToCheck.Add(orderToCheck);
                }
                catch (Exception ex)
                {
                    // A failure on one order, such as JSON that will not parse, is logged and only
                    // that order is skipped, so the rest are still collected.
                    PluginContext.Log.Error($"Ошибка обработки заказа {openOrder.Id}: {ex.Message}");
                }
            }

            return ordersToCheck;
        }

        /// <summary>
        /// Blocks the calling thread. While the order is in use it sleeps 5 seconds between
        /// attempts and repeats with no limit. It ends on a successful delete, on a delete done
        /// through the current order, or on any other exception, which is logged and swallowed.
        /// </summary>
        public static void DeleteOrderInfo(Guid orderId)
        {
            var retry = false;

            do
            {
                retry = false;
                try
                {
                    // A failure while reading the order also lands in the general catch below and
                    // ends the loop.
                    var order = PluginContext.Operations.GetOrderById(orderId);

                    PluginContext.Operations.DeleteOrderExternalData("PayKeeperSbp", order, _credentials);

                    PluginContext.Log.Info($"Данные PayKeeper для заказа {order.Number} ({order.Id}) успешно удалены");
        
                    break;
                }
                catch (EntityAlreadyInUseException)
                {
                    try
                    {
                        // Only the requested order, when it is the one open on the screen: another
                        // open order keeps its data, and the deletion is tried again.
                        var deleted = false;
                        PluginContext.Operations.TryEditCurrentOrder(x =>
                        {
                            if (x.Item1.Id != orderId)
                                return;
                            x.Item2.DeleteOrderExternalData("PayKeeperSbp", x.Item1, _credentials);
                            PluginContext.Log.Info($"Данные PayKeeper для заказа {x.Item1.Number} ({x.Item1.Id}) удалены через TryEditCurrentOrder");
                            deleted = true;
                        });
                        if (deleted)
                            break;
                    }
                    catch (Exception eex)
                    {
                        // A screen that cannot edit the current order is expected and not logged;
                        // other failures are logged as warnings, and the loop still retries.
                        if (!eex.Message.Contains("Current screen doesn't support this operation"))
                        {
                            PluginContext.Log.Warn($"TryEditCurrentOrder error:\n{eex}");
                        }
                    }

                    System.Threading.Thread.Sleep(5000);
                    retry = true;
                }
                catch (Exception ex)
                {
                    // Closed and deleted orders end the loop with an Info entry; any other error
                    // is logged and also ends it, leaving the record in place.
                    if (ex.Message.Contains("Cannot update public external data for closed order"))
                    {
                        PluginContext.Log.Info($"Попытка изменить внешние данные PayKeeper у закрытого заказа {orderId}. Операция пропущена.");
                    }
                    else if(ex.Message.Contains("Cannot change external data of deleted order"))
                    {
                        PluginContext.Log.Info($"Попытка изменить внешние данные PayKeeper у удаленного заказа {orderId}. Операция пропущена.");
                    }
                    else
                    {
                        PluginContext.Log.Error($"{ex}");
                    }
                }
            }
            while (retry);
        }

        /// <summary>
        /// Re-reads the order and returns the stored InvoiceNumber. It returns 0 both when there is
        /// no record and when reading or parsing fails, so callers cannot tell the two apart.
        /// </summary>
        public static long GetOrderInvoiceNumber(Guid orderId)
        {
            try
            {
                var jsonString = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId), "PayKeeperSbp");
                return string.IsNullOrEmpty(jsonString) ? 0 : JsonConvert.DeserializeObject<OrderToCheck>(jsonString).InvoiceNumber;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetOrderInvoiceNumber   ", ex);
            }
            return 0;
        }

        /// <summary>
        /// Same read as GetOrderInvoiceNumber, returning the stored PkPaymentId with the same 0
        /// fallback.
        /// </summary>
        public static long GetOrderPaymentNumber(Guid orderId)
        {
            try
            {
                var jsonString = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId), "PayKeeperSbp");
                return string.IsNullOrEmpty(jsonString) ? 0 : JsonConvert.DeserializeObject<OrderToCheck>(jsonString).PkPaymentId;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetOrderPaymentNumber   ", ex);
            }
            return 0;
        }

        /// <summary>
        /// Same read, returning the stored OrderResultSum, or decimal.Zero when the record is
        /// absent or reading fails.
        /// </summary>
        public static decimal GetOrderResultSum(Guid orderId)
        {
            try
            {
                var jsonString = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId), "PayKeeperSbp");
                return string.IsNullOrEmpty(jsonString) ? decimal.Zero : JsonConvert.DeserializeObject<OrderToCheck>(jsonString).OrderResultSum;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetOrderResultSum   ", ex);
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Returns the whole stored record, or null when the order has none or reading fails; both
        /// TryAddOrUpdate overloads use a non-null result to decide whether to delete first.
        /// </summary>
        public static OrderToCheck GetOrderToCheck(Guid orderId)
        {
            try
            {
                var jsonString = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId), "PayKeeperSbp");
                if (!string.IsNullOrEmpty(jsonString))
                {
                    return JsonConvert.DeserializeObject<OrderToCheck>(jsonString);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetOrderToCheck   ", ex);
            }
            return null;
        }

        /// <summary>
        /// Single-attempt variant for callers that hold an IOperationService: no initial delay, no
        /// retry on a locked order, and error carries a user-facing message, or null on success.
        /// The existence check still goes through GetOrderToCheck, which reads via
        /// PluginContext.Operations rather than os.
        /// </summary>
        public static bool TryAddOrUpdate(IOrder order, OrderToCheck newOrderToCheck, IOperationService os, out string error)
        {
            try
            {

                if (order == null)
                {
                    PluginContext.Log.Info("Error order null");
                    error = "Заказ не найден";
                    return false;
                }

                if (GetOrderToCheck(order.Id) != null)
                {
                    order = os.GetOrderById(order.Id);
                    os.DeleteOrderExternalData("PayKeeperSbp", order, _credentials);

                    PluginContext.Log.Info($"DeleteOrderExternalData order #{order.Number} (ID {order.Id})");
                }

                order = os.GetOrderById(order.Id);

                var info = JsonConvert.SerializeObject(newOrderToCheck);
                var externalData = new ExternalDataItem(info, true);
   
                os.AddOrderExternalData("PayKeeperSbp", externalData, order, _credentials);

                PluginContext.Log.Info($"AddOrderExternalData order #{newOrderToCheck.OrderNumber} (ID {newOrderToCheck.OrderId})");
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                // Every exception, an order in use included, ends here as false, with its message
                // appended to error.
                PluginContext.Log.Error($"Ошибка при записи данных в заказ {order.Number} ({order.Id}): {ex.Message}");
                error = "Ошибка при записи данных в заказ: " + ex.Message;
            }

            return false;
        }
    }
}
