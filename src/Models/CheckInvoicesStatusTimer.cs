/*
 * Polls PayKeeper on a fixed interval for the state of every invoice still tracked in order
 * external data, and applies each result to its order. StartTimer sets up the shared static timer
 * and, when closing delivery orders is enabled, the transport client. Each tick then runs
 * OnTimedEvent, which the _isWorking flag keeps from overlapping with another tick. A paid invoice
 * adds or adjusts a PayKeeper payment on the order, may pay the order or mark a courier delivery
 * delivered and close it through the transport API, and drops the tracking entry once the order
 * needs no more work. Failed, refunded and unknown states drop the entry too, pending states keep
 * it, and edit-session conflicts retry the same invoice every three seconds.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper.DTOs;
using Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs;
using Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Responses;
using System;
using System.Linq;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    public class CheckInvoicesStatusTimer
    {
        /// <summary>
        /// Authenticated once, when the class is first used, with the PIN from settings; every
        /// payment, deletion and edit made in a tick uses these credentials.
        /// </summary>
        private static Data.Security.ICredentials _credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin);

        /// <summary>1 while a tick runs; a tick that finds it set is skipped.</summary>
        public static int _isWorking = 0;

        /// <summary>
        /// API Транспорта iiko
        /// </summary>
        static TransportApiClient _transportApiClient;
        /// <summary>
        /// Shared by every tick; StartTimer assigns a new instance on each call.
        /// </summary>
        static Timer _timer;
        public static void StartTimer()
        {
            // The transport client is used only to close courier deliveries, so it is created only
            // when that setting is on; the closing step later requires the same setting.
            if (Settings.Default.closeDeliveryOrder)
            {
                _transportApiClient = new TransportApiClient();
            }

            // The interval setting is in seconds; for example, 15 gives 15000 ms. AutoReset keeps
            // the timer firing; a tick that starts while an earlier one is still running returns
            // at once.
            _timer = new Timer(Settings.Default.requestsTimeOut * 1000);
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            _timer.Enabled = true;
            PluginContext.Log.Info("!!!! ------ Check transactions timer started ------ !!!!");
        }

        /// <summary>
        /// Runs on a thread-pool thread for each tick. Each tracked order with a nonzero PayKeeper
        /// invoice id is matched to its returned status and handled inside a retry loop of its own.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Atomically sets the flag from 0 to 1; if another tick already holds it, this tick
            // does nothing. The finally block resets it on every exit path, including the early
            // returns below.
            if (Interlocked.CompareExchange(ref _isWorking, 1, 0) != 0)
            {
                return;
            }
            try
            {
                var ordersIds = OrderExternalDataHelper.GetOrdersToCheckList();
                // A null or empty list ends the tick at once; the finally block still clears the
                // flag.
                if ((ordersIds == null) || ordersIds.Count() < 1)
                {
                    return;
                }
                // Entries without a PayKeeper invoice (id 0) are left out of the request; for
                // example, ids 12, 0 and 15 give a request for 12 and 15.
                var invoices = ordersIds.Select(x => x.PkInvoiceId).Where(x => x != 0).ToList();

                if (invoices.Count() > 0)
                {
                    // Logged only when there is at least one invoice id; the PayKeeper request
                    // below is still made when the list is empty.
                    PluginContext.Log.Info($"Trying to check {invoices.Count()} invoces...");
                }
                // Only invoices returned here are processed; a tracked order whose invoice is
                // missing from the result is not touched in this tick.
                var checkResult = PayKeeperSbpPlugin.PayKeeperClient.GetInvoicesStatus(invoices);
                foreach (Invoices invoice in checkResult)
                {
                    // Declared outside the retry loop so the catch blocks can name the order in
                    // their messages; they stay empty and 0 when the failure comes before the
                    // order is loaded.
                    Guid orderGuid = Guid.Empty;
                    long orderNumber = 0;
                    // Holds the joined exception messages of the last attempt; the loop repeats
                    // only while it contains the edit-session conflict text.
                    string action = string.Empty;
                    int cnt = 0;
                    do
                    {
                        //Wait a few seconds if the edit session error occurs
                        if (cnt != 0)
                        {
                            // Only retries wait three seconds; the first attempt runs at once.
                            Thread.Sleep(3000);
                        }
                        cnt++;
                        try
                        {
                            // Cleared so that a conflict from the previous attempt does not repeat
                            // an attempt that now succeeds or fails in another way.
                            action = string.Empty;
                            // Matched by invoice id against the tracked entries; this entry object
                            // is updated and written back further down.
                            OrderToCheck order = ordersIds.First(x => x.PkInvoiceId == invoice.InvoiceId);
                            PluginContext.Log.Info($"Received status - {invoice.State}: invoice {invoice.InvoiceId}, order {invoice.OrderId}, payment {invoice.PaymentId?.ToString() ?? "null"}.");
                            var currentOrder = PluginContext.Operations.TryGetOrderById(order.OrderId);
                            if (currentOrder == null)
                            {
                                PluginContext.Log.Info($"There is no order with number {order.OrderNumber} ({order.OrderId}).");
                                // This break leaves the retry loop, not a switch, so the invoice
                                // is skipped and its entry stays tracked.
                                break;
                            }
                            orderGuid = currentOrder.Id;
                            orderNumber = currentOrder.Number;

                            // Inside the switch, break only leaves the switch; action is then
                            // empty, so the retry loop ends after one pass.
                            switch (invoice.State)
                            {
                                // Invoice not paid yet: nothing changes, and the entry is checked
                                // again on the next tick.
                                case "created":
                                case "pending":
                                case "sent":
                                    //Continue checking
                                    break;
                                case "paid":
                                case "obtained":
                                case "success":
                                case "stuck":
                                    // A new PayKeeper payment id is saved on the tracked entry
                                    // before anything else, so it is kept even if a later step
                                    // fails.
                                    if (invoice.PaymentId != null && invoice.PaymentId > 0 && order.PkPaymentId != invoice.PaymentId)
                                    {
                                        order.PkPaymentId = (long)invoice.PaymentId;
                                        order.OrderId = currentOrder.Id;
                                        OrderExternalDataHelper.TryAddOrUpdate(currentOrder, order, null, null);
                                    }
                                    // Deleted and closed orders get no payment; their entry is
                                    // removed so they are not checked again.
                                    if (currentOrder.Status == Data.Orders.OrderStatus.Deleted)
                                    {
                                        PluginContext.Log.Info("The order was previously deleted. Deleting order external data.");
                                        OrderExternalDataHelper.DeleteOrderInfo(orderGuid);
                                        break;
                                    }
                                    if (currentOrder.Status == Data.Orders.OrderStatus.Closed)
                                    {
                                        PluginContext.Log.Info("The order was previously closed. Deleting order external data.");
                                        OrderExternalDataHelper.DeleteOrderInfo(orderGuid);
                                        break;
                                    }
                                    decimal sum = invoice.Amount;
                                    // Payments of the forced payment types are left out: they are
                                    // never removed below, and non-delivery orders do not search
                                    // them for an existing PayKeeper payment.
                                    var extPayments = currentOrder.Payments?.Where(x => !PayKeeperSbpPlugin.ForcedPaymentTypesIds.Contains(x.Type.Id)).ToList();

                                    // The invoice amount is added once: an order that stays tracked
                                    // (a courier order not yet on its way) keeps its payments on
                                    // later ticks. With RemovePrepays on, the existing payments are
                                    // removed first and the full invoice amount is then added as a
                                    // single PayKeeper payment.
                                    if (order.PaymentAdded)
                                    {
                                        PluginContext.Log.Info($"Payment of invoice {invoice.InvoiceId} is already added");
                                    }
                                    else if (extPayments != null && extPayments.Count > 0 && PayKeeperSbpPlugin.RemovePrepays)
                                    {
                                        PluginContext.Log.Info($"Deleting order payments ({extPayments.Count})");
                                        foreach (var payment in extPayments)
                                        {
                                            try
                                            {
                                                // Each kind of payment has its own delete call:
                                                // unprocessed external payments, preliminary
                                                // payments (passed as a delivery order), and any
                                                // other regular payment.
                                                if (payment.IsExternal && !payment.IsProcessedExternally && !payment.IsFiscalizedExternally)
                                                {
                                                    PluginContext.Operations.DeleteExternalPaymentItem(payment, currentOrder, _credentials);
                                                }
                                                else if (payment.IsPreliminary)
                                                {
                                                    PluginContext.Operations.DeletePreliminaryPaymentItem(payment, currentOrder as IDeliveryOrder, _credentials);
                                                }
                                                else
                                                {
                                                    PluginContext.Operations.DeletePaymentItem(payment, currentOrder, _credentials);
                                                }
                                                // The order is reloaded after each deletion, so the
                                                // next call and the final add work on its current
                                                // state.
                                                currentOrder = PluginContext.Operations.GetOrderById(currentOrder.Id);
                                                PluginContext.Log.Info($"Deleted payment {payment.Sum} ({payment.Type.Name})");
                                            }
                                            catch (Exception exc)
                                            {
                                                // An edit-session conflict is rethrown so the outer
                                                // catch retries the whole invoice; any other failure
                                                // is logged and shown to staff, and the loop goes on
                                                // with the next payment.
                                                if (exc.Message.Contains("One or more objects used in edit session are already in use"))
                                                {
                                                    throw new Exception(exc.Message);
                                                }
                                                PluginContext.Log.Error($"Can not delete payment {payment.Sum} ({payment.Type.Name})\n{exc}");
                                                PluginContext.Operations.AddErrorMessage($"В заказе №{currentOrder.Number} содержится проведенная оплата", PayKeeperSbpPlugin.PluginName);
                                            }
                                        }
                                        // Delivery orders take a preliminary payment and other
                                        // orders a regular one; this add runs even if some of the
                                        // deletions above failed.
                                        if (currentOrder is IDeliveryOrder)
                                            PluginContext.Operations.AddPreliminaryPaymentItem(sum, null, PayKeeperSbpPlugin.PayKeeperPaymentType, currentOrder as IDeliveryOrder, _credentials, null);
                                        else
                                            PluginContext.Operations.AddPaymentItem(sum, null, PayKeeperSbpPlugin.PayKeeperPaymentType, currentOrder, _credentials);
                                        PluginContext.Log.Info($"Payment added {sum} ({PayKeeperSbpPlugin.PayKeeperPaymentType.Name})");
                                    }
                                    else
                                    {
                                        // Without RemovePrepays, an existing PayKeeper payment is
                                        // extended instead of adding a second one. For delivery
                                        // orders it is searched among all payments, for other
                                        // orders only among the non-forced ones.
                                        IPaymentItem extPaymentItem;
                                        if (currentOrder is IDeliveryOrder)
                                        {
                                            extPaymentItem = currentOrder.Payments?.FirstOrDefault(p => p.Type.Id == PayKeeperSbpPlugin.PayKeeperPaymentType.Id);
                                        }
                                        else
                                        {
                                            extPaymentItem = extPayments?.FirstOrDefault(p => p.Type.Id == PayKeeperSbpPlugin.PayKeeperPaymentType.Id);
                                        }
                                        if (extPaymentItem != null)
                                        {
                                            // If that payment already equals the order total,
                                            // nothing changes; otherwise the invoice amount is
                                            // added to it, so an existing 300 with an invoice of
                                            // 200 becomes 500.
                                            if (currentOrder.ResultSum == extPaymentItem.Sum)
                                            {
                                                PluginContext.Log.Info($"Payment \"{PayKeeperSbpPlugin.PayKeeperPaymentType.Name}\" sum = order.ResultSum");
                                            }
                                            else
                                            {
                                                PluginContext.Operations.ChangePaymentItemSum(extPaymentItem.Sum + sum, null, null, extPaymentItem, currentOrder, _credentials);
                                                PluginContext.Log.Info($"Payment \"{PayKeeperSbpPlugin.PayKeeperPaymentType.Name}\" changed sum to {extPaymentItem.Sum + sum}");
                                            }
                                        }
                                        else
                                        {
                                            // No PayKeeper payment yet, so the invoice amount is
                                            // added as a new one, preliminary for delivery orders.
                                            if (currentOrder is IDeliveryOrder)
                                                PluginContext.Operations.AddPreliminaryPaymentItem(sum, null, PayKeeperSbpPlugin.PayKeeperPaymentType, currentOrder as IDeliveryOrder, _credentials);
                                            else
                                                PluginContext.Operations.AddPaymentItem(sum, null, PayKeeperSbpPlugin.PayKeeperPaymentType, currentOrder, _credentials);
                                            PluginContext.Log.Info($"Payment added {sum} ({PayKeeperSbpPlugin.PayKeeperPaymentType.Name})");
                                        }
                                    }
                                    // Saved right after the payment step so that a later failure,
                                    // or another pass on the next tick, does not add the amount a
                                    // second time.
                                    if (!order.PaymentAdded)
                                    {
                                        order.PaymentAdded = true;
                                        OrderExternalDataHelper.TryAddOrUpdate(currentOrder, order, PluginContext.Operations, out _);
                                    }
                                    // Reloaded so the status checks below see the payments just
                                    // added or changed.
                                    currentOrder = PluginContext.Operations.GetOrderById(orderGuid);
                                    // Courier deliveries are handled here only when closing them
                                    // is enabled; every other order goes to the pay-or-notify
                                    // branch.
                                    if (currentOrder is IDeliveryOrder deliveryOrder && currentOrder.OrderType.OrderServiceType == Data.Organization.OrderServiceTypes.DeliveryByCourier && Settings.Default.closeDeliveryOrder)
                                    {
                                        // Before OnWay the order cannot be delivered: staff are
                                        // warned and the entry is kept, so the next tick tries
                                        // again, and because PaymentAdded is set, no payment is
                                        // added again.
                                        if (deliveryOrder.DeliveryStatus < Data.Brd.DeliveryStatus.OnWay)
                                        {
                                            PluginContext.Operations.AddWarningMessage($"Не могу перевести заказ №{currentOrder.Number} в статус \"Доставлен\"\nПереведите заказ в статус \"Отправлен\"", PayKeeperSbpPlugin.PluginName);
                                        }
                                        else if (deliveryOrder.DeliveryStatus == Data.Brd.DeliveryStatus.OnWay)
                                        {
                                            // On the way: the delivery is marked delivered, with
                                            // the current time as the actual delivery time, in one
                                            // edit session submitted with the plugin credentials.
                                            var editSession = PluginContext.Operations.CreateEditSession();
                                            editSession.SetDeliveryDelivered(deliveryOrder);
                                            editSession.ChangeDeliveryActualDeliverTime(DateTime.Now.ToLocalTime(), deliveryOrder);
                                            PluginContext.Operations.SubmitChanges(editSession, _credentials);
                                            PluginContext.Log.Info("Order responseTransaction changed to delivered");
                                        }
                                        else if (deliveryOrder.DeliveryStatus > Data.Brd.DeliveryStatus.Delivered)
                                        {
                                            // Statuses past Delivered are reported as closed or
                                            // cancelled and the entry is dropped; a status equal
                                            // to Delivered takes none of these branches, so
                                            // nothing happens.
                                            PluginContext.Operations.AddWarningMessage($"Не могу перевести заказ №{currentOrder.Number} в статус \"Доставлен\".\nЗаказ закрыт или отменен", PayKeeperSbpPlugin.PluginName);
                                            PluginContext.Log.Info($"Deleting order #{orderNumber} external data. Order status = {deliveryOrder.DeliveryStatus}");
                                            OrderExternalDataHelper.DeleteOrderInfo(orderGuid);
                                        }
                                    }
                                    else
                                    {
                                        currentOrder = PluginContext.Operations.GetOrderById(orderGuid);
                                        try
                                        {
                                            // Banquet orders are only logged; other orders are
                                            // paid or announced, depending on the paidOrder
                                            // setting. The entry is dropped in both cases.
                                            if (!currentOrder.IsBanquetOrder)
                                            {
                                                if (Settings.Default.paidOrder)
                                                {
                                                    // A PAID record for this order is stored for the
                                                    // duration of PayOrder and removed in the finally
                                                    // block, even when paying fails.
                                                    StorageData.AddData(new PayKeeperData { orderId = orderGuid, status = OrderStatusEnum.PAID, sum = sum });
                                                    try
                                                    {
                                                        PluginContext.Operations.PayOrder(currentOrder, false, _credentials);
                                                        PluginContext.Log.Info($"Order {currentOrder.Number} paid");
                                                    }
                                                    finally
                                                    {
                                                        StorageData.RemoveData(orderGuid); 
                                                    }
                                                }
                                                else
                                                {
                                                    // Without paidOrder the order stays open, and staff
                                                    // get a notification that the money arrived.
                                                    PluginContext.Operations.AddNotificationMessage($"Поступила оплата в заказ #{currentOrder.Number}", PayKeeperSbpPlugin.PluginName);
                                                    PluginContext.Log.Info($"Order {currentOrder.Number} payment saved");
                                                }                                                
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info($"Order {currentOrder.Number} is Banquet");
                                            }
                                            OrderExternalDataHelper.DeleteOrderInfo(orderGuid); //оплата закрывает заказ и больше проверять не нужно
                                        }
                                        catch (Exception exc)
                                        {
                                            // Edit-session conflicts go to the outer retry. Other
                                            // failures are only logged, and because
                                            // DeleteOrderInfo is then skipped, the entry stays
                                            // tracked for the next tick.
                                            if (exc.Message.Contains("One or more objects used in edit session are already in use"))
                                            {
                                                throw new Exception(exc.Message);
                                            }
                                            PluginContext.Log.Error($"{exc}");
                                        }
                                    }
                                    // _transportApiClient exists only when closeDeliveryOrder is
                                    // set, and this condition requires that setting. A delivery not
                                    // yet on its way is not closed.
                                    if (currentOrder is IDeliveryOrder && currentOrder.OrderType.OrderServiceType == Data.Organization.OrderServiceTypes.DeliveryByCourier && Settings.Default.closeDeliveryOrder
                                        && (currentOrder as IDeliveryOrder).DeliveryStatus >= Data.Brd.DeliveryStatus.OnWay)
                                    {
                                        //Закрытие заказа
                                        PluginContext.Log.Info("Closing order by apiTransport.");
                                        // The transport API answers with a correlation id, and the
                                        // close result is then polled with it.
                                        Response closeResponse = _transportApiClient.CloseDeliveryOrderByID((currentOrder as IDeliveryOrder).DeliveryId);
                                        if (closeResponse != null)
                                        {
                                            // At most 10 polls. InProgress waits one second before
                                            // the next poll, while Error or any other state ends
                                            // the loop. A null answer is logged and polled again
                                            // without a wait.
                                            int countResult = 0;
                                            do
                                            {
                                                countResult++;
                                                var result = _transportApiClient.CheckOrdersStatus(closeResponse.CorrelationId);
                                                if (result == null)
                                                {
                                                    PluginContext.Log.Warn($"Не удалось закрыть заказ - сервер не вернул статус");
                                                }
                                                else if (result.State == "Error")
                                                {
                                                    PluginContext.Log.Warn($"Не удалось закрыть заказ - {result.Exception.Message}");
                                                    break;
                                                }
                                                else if (result.State == "InProgress")
                                                {
                                                    PluginContext.Log.Info($"Статус операции: {result.State}. Попытка {countResult}. Ответ сервера: {JsonConvert.SerializeObject(result)}");
                                                    Thread.Sleep(1000);
                                                }
                                                else
                                                {
                                                    PluginContext.Log.Info($"Заказ успешно закрыт.");
                                                    break;
                                                }
                                            } while (countResult < 10); //не более 10 секунд на проверку закрытия заказа
                                        }
                                    }
                                    break;
                                // Failed, cancelled and expired invoices end tracking of the
                                // order.
                                case "failed":
                                case "canceled":
                                case "expired":
                                    PluginContext.Log.Error($"Invoice for order #{order.OrderNumber} (id: {order.OrderId}) has been {invoice.State} in PayKeeper.");
                                    PluginContext.Log.Info($"Deleting order #{order.OrderNumber} external data.");
                                    // The invoice number must start with today's date, so staff
                                    // are alerted only for invoices from today. The number was
                                    // parsed from ddMMyy, so on days 1-9 it has lost the day's
                                    // leading zero and starts with dMMyy.
                                    if (order.InvoiceNumber.ToString().StartsWith(DateTime.Now.ToString("dMMyy")))
                                    {
                                        PluginContext.Operations.AddErrorMessage($"Счет на оплату заказа {order.OrderNumber} был отменен в PayKeeper. Отмените оплату и сформируйте QR-код заново.", PayKeeperSbpPlugin.PluginName);
                                    }
                                    OrderExternalDataHelper.DeleteOrderInfo(orderGuid);
                                    break;
                                //статусы возврата на счете
                                case "refunding":
                                // Refund states and any state not listed are handled as an invoice
                                // that was not found: the same today-only alert rule applies, and
                                // the entry is dropped.
                                case "refunded":
                                case "partially_refunded":
                                default:
                                    {
                                        PluginContext.Log.Error($"Invoice for order #{order.OrderNumber} (id: {order.OrderId}) was not found in PayKeeper.");
                                        PluginContext.Log.Info($"Deleting order #{order.OrderNumber} external data.");
                                        if (order.InvoiceNumber.ToString().StartsWith(DateTime.Now.ToString("dMMyy")))
                                        {
                                            PluginContext.Operations.AddErrorMessage($"Счет на оплату заказа {order.OrderNumber} не найден в PayKeeper. Отмените оплату и сформируйте QR-код заново.", PayKeeperSbpPlugin.PluginName);
                                        }
                                        OrderExternalDataHelper.DeleteOrderInfo(orderGuid);
                                        break;
                                    }
                            }
                        }
                        catch (Brarovo.Front.Api.Exceptions.PaymentActionFailedException excp)
                        {
                            // Without an open personal shift no payment can be made, so the whole
                            // tick ends. Other PaymentActionFailedException cases are logged, and
                            // action stays empty.
                            if (excp.Message.Contains("UserPersonalSessionNotOpened"))
                            {
                                PluginContext.Operations.AddErrorMessage("Необходимо открыть личную смену у пользователя с пинкодом " + Settings.Default.iikoUserPin, PayKeeperSbpPlugin.PluginName);
                                return;
                            }
                            PluginContext.Log.Error($"{excp}");
                        }
                        catch (Exception exc)
                        {
                            // The messages of the whole inner-exception chain are joined, so the
                            // checks below also match text from wrapped exceptions.
                            action = GetAllExceptionMessages(exc);
                            // Staff are told to set the delivery on its way; action lacks the
                            // conflict text, so the loop ends without a retry.
                            if (action.Contains("Can deliver only if delivery is OnWay"))
                            {
                                PluginContext.Log.Warn($"Cannot deliver order {orderNumber}: {exc.Message}");
                                PluginContext.Operations.AddErrorMessage($"Не могу добавить внешний платеж PayKeeper, необходимо сменить статус заказа {orderNumber} на \"Отправлен\"", PayKeeperSbpPlugin.PluginName);
                            }
                            else if (action.Contains("personal shift") || action.Contains("личная смена"))
                            {
                                // Same handling as the personal-shift case above, matched here by
                                // English or Russian text; the return leaves the whole tick, and
                                // the finally block still clears the flag.
                                PluginContext.Log.Warn($"Personal shift required for order {orderNumber}: {exc.Message}");
                                PluginContext.Operations.AddErrorMessage("Необходимо открыть личную смену у пользователя с пинкодом " + Settings.Default.iikoUserPin, PayKeeperSbpPlugin.PluginName);
                                return;
                            }
                            else if (action.Contains("One or more objects used in edit session are already in use"))
                            {
                                // Leaves action holding the conflict text, so the loop waits three
                                // seconds and tries the same invoice again, for as long as the
                                // conflict lasts.
                                PluginContext.Log.Warn($"Order {orderNumber} is being edited, will retry: {exc.Message}");
                                PluginContext.Operations.AddErrorMessage($"Не могу добавить внешний платеж PayKeeper, необходимо выйти из заказа {orderNumber}", PayKeeperSbpPlugin.PluginName);
                            }
                            else
                            {
                                // Any other failure is logged and its joined messages are shown to
                                // staff; the invoice is not retried.
                                PluginContext.Log.Error($"{exc}");
                                PluginContext.Operations.AddErrorMessage(action ?? "", PayKeeperSbpPlugin.PluginName);
                            }
                        }
                    }
                    while (action.Contains("One or more objects used in edit session are already in use"));
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-invoice handling, such as while loading the tracked
                // orders or querying PayKeeper, end the tick and are only logged.
                PluginContext.Log.Error($"{ex}");
            }
            finally
            {
                // Cleared on every exit so the next tick can run.
                _isWorking = 0;
            }
        }

        /// <summary>
        /// Joins the message of an exception and of each inner exception with newlines, outermost
        /// first; an exception "A" wrapping "B" gives "A\nB".
        /// </summary>
        private static string GetAllExceptionMessages(Exception ex)
        {
            return ex.Message + (ex.InnerException != null ? "\n" + GetAllExceptionMessages(ex.InnerException) : string.Empty);
        }
    }
}
