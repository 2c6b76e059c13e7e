/*
 * Connects a point-of-sale host to the PayKeeper payment service. It creates invoices and SBP QR
 * codes for orders, puts them on printed bills or in a QR window, and lets other plug-ins fetch
 * them through named external operations. The constructor sets things up in order: storage, a WPF
 * dispatcher if none exists, host notifications, external operations and, on the main terminal
 * only, order watching and the payment system; then Start checks the QR settings and the payment
 * type. Invoice state is kept in two places: StorageData records looked up by order id and status,
 * and OrderToCheck data attached to the order through OrderExternalDataHelper. Screen buttons open
 * a chooser that emails an invoice or activates a payment tag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.PayKeeperSbp.Models;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    /// <summary>
    /// The class observes both order changes and screen changes, and the two OnNext overloads below
    /// handle them separately. Most state is static, so every instance shares it, and static
    /// helpers such as SetType and PaymentType read it.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class PayKeeperSbpPlugin : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<IScreen>
    {
        public static PayKeeperApiClient PayKeeperClient = new PayKeeperApiClient();
        /// <summary>
        /// Read once from settings when the type loads. When true, BillChequePrinting subtracts
        /// only payments whose type is in ForcedPaymentTypesIds, and positive payments no longer
        /// block QR generation. When false, any positive payment blocks it.
        /// </summary>
        public static readonly bool RemovePrepays = Settings.Default.removePrepays;
        /// <summary>
        /// When true, BillCheque does not open the QR window for a newly created invoice. Delivery
        /// orders never get that window on this path either way.
        /// </summary>
        public static bool _useFz54 = Settings.Default.transferCart;
        /// <summary>
        /// Set by Start on the main terminal to the first active payment type registered under
        /// PluginName; on other terminals it stays null. ProcessOrderClosedWithDelayAsync compares
        /// payment types with it.
        /// </summary>
        public static IPaymentType PayKeeperPaymentType;
        /// <summary>
        /// Created only on the main terminal. PaymentType falls back to PluginName as the key when
        /// it is null.
        /// </summary>
        private static PaymentProcessor _paymentProcessor;
        public const string PluginName = "PayKeeperSbp";
        /// <summary>
        /// Passed as the icon of all three screen buttons.
        /// </summary>
        public const string PluginButtonIcon = "M3,5 L5,3 L11,9 L9,11 Z M21,11 L15,17 L13,15 L19,9 Z M11,5 L13,3 L19,9 L17,11 Z M13,11 L7,17 L5,15 L11,9 Z";
        /// <summary>
        /// Dispose disposes every handle collected here, which ends each subscription or
        /// registration made in the constructor.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Chooses the bill section that receives the QR. Any value other than the three named
        /// cases, null included, goes to the after-footer slot.
        /// </summary>
        private readonly string _qrLocation = Settings.Default.qrLocation;
        public static ListStorage<PartialData> Storage { get; private set; }
        /// <summary>
        /// Defaults used until Start checks the qrSize and qrCorrection settings. A missing or
        /// unrecognised setting leaves them as they are.
        /// </summary>
        private static string _qrSize = "small";
        private static string _qrCorrection = "medium";
        /// <summary>
        /// Orders in this list get no QR in BillChequePrinting. The list is cleared when the cafe
        /// session closes.
        /// </summary>
        public static List<Guid> StornedOrders = new List<Guid>();
        /// <summary>
        /// Filled in the constructor with configured ids that match an existing payment type.
        /// BillChequePrinting reads it when RemovePrepays is on.
        /// </summary>
        public static List<Guid> ForcedPaymentTypesIds = new List<Guid>();
        /// <summary>
        /// Serialises BillCheque across all callers, including the external operations that call
        /// it.
        /// </summary>
        private object _lockObject = new object();
        /// <summary>
        /// Read once at construction. It decides whether order events, the payment system, the
        /// payment-type check and the invoice status timer are set up.
        /// </summary>
        private readonly bool _isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        /// <summary>
        /// Order ids whose delayed close handling is in progress. _processingClosedOrderLock guards
        /// every access.
        /// </summary>
        private readonly HashSet<Guid> _processingClosedOrderIds = new HashSet<Guid>();
        private readonly object _processingClosedOrderLock = new object();
        /// <summary>
        /// True only when InitializeUiDispatcher created the WPF Application itself.
        /// </summary>
        private static bool _ownsUiDispatcher;
        private IDisposable _orderEditButton;
        private IDisposable _deliveryOrderEditButton;
        private Guid _deliveryOrderEditButtonId;
        private IDisposable _paymentEditButton;
        private Guid _paymentEditButtonId;
        #region UI
        /// <summary>
        /// If the host has no WPF Application, starts one on a new STA thread in explicit shutdown
        /// mode, so it keeps running with no windows open. The method then blocks until Startup
        /// fires. That wait means Application.Current and its dispatcher exist and are running
        /// before the constructor continues.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }
            _ownsUiDispatcher = true;
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    // Signalling from Startup, not before Run, means the dispatcher loop is
                    // already running when WaitOne returns. The handler removes itself so it
                    // cannot fire again.
                    startupHandler = (s, e) => { uiThreadStartedSignal.Set(); app.Startup -= startupHandler; };
                    app.Startup += startupHandler;
                    app.Run();
                });
                // WPF needs an STA thread, and the apartment state must be set before Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                uiThreadStartedSignal.WaitOne();
            }
        }
        private static void ShutdownUiDispatcher()
        {
            // Only the dispatcher this plug-in started is shut down; the host's own keeps running.
            if (!_ownsUiDispatcher)
                return;
            // BeginInvokeShutdown queues the shutdown on the dispatcher thread. That ends the
            // app.Run loop started in InitializeUiDispatcher, and with it that thread.
            Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
        #endregion
        /// <summary>
        /// Everything runs inside one try. A failure at any step is only logged, the steps after it
        /// are skipped, and the plug-in object is still created.
        /// </summary>
        public PayKeeperSbpPlugin()
        {
            try
            {
                Storage = new ListStorage<PartialData>("storage.json");
                InitializeUiDispatcher();
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                // The bill-printing hook is registered only when qrPrintInPrecheck is set;
                // otherwise BillChequePrinting never runs.
                if (Settings.Default.qrPrintInPrecheck)
                {
                    _subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));
                }
                _subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(this));
                _subscriptions.Add(
                        PluginContext.Notifications.CafeSessionOpening.Subscribe(
                            x =>
                            {
                                // A new cafe session starts with an empty store: all saved invoice
                                // records are dropped and the empty state is written out.
                                StorageData.RemoveAllData();
                                StorageData.Save();
                            }
                        )
                    );
                _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));
                // External operations under the SbpPluginOperations name let other plug-ins fetch
                // or cancel QR payments by order id.
                _subscriptions.Add(
                        PluginContext.Operations.RegisterExternalOperation<Guid, string>(
                            "SbpPluginOperations",
                            "GetSbpPaymentUrl",
                            context =>
                            {
                                PluginContext.Log.Info("GetSbpPaymentUrl");
                                Stopwatch s = new Stopwatch();
                                s.Start();
                                Guid orderId = context.Item1;
                                // A paid record wins, and its link is returned at once without
                                // waiting.
                                PayKeeperData dpaid = StorageData.GetData(orderId, OrderStatusEnum.PAID);
                                if (dpaid != null)
                                    return dpaid.response?.qr_link;
                                // Checks every 100 ms, for about three seconds, for a NEW record.
                                // This operation creates nothing itself, so the record must come
                                // from elsewhere, such as BillCheque; otherwise the call fails
                                // with "NOT FOUND".
                                while (s.Elapsed < TimeSpan.FromSeconds(3))
                                {
                                    PayKeeperData d = StorageData.GetData(orderId, OrderStatusEnum.NEW);
                                    if (d == null)
                                    {
                                        Thread.Sleep(100);
                                        continue;
                                    }
                                    PluginContext.Log.Info("GetSbpPaymentUrl: " + d?.response?.qr_link);
                                    return d.response?.qr_link;
                                }
                                PluginContext.Log.Info("GetSbpPaymentUrl exception");
                                throw new Exception("NOT FOUND");
                            }
                        )
                    );

                _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "CancelSBPPayment", ctx => {
                    PluginContext.Log.Info("CancelSBPPayment");
                    // Only sets the static PaymentProcessor.Cancel flag, and the caller gets an
                    // empty string back.
                    PaymentProcessor.Cancel = true;
                    return "";
                }));
                _subscriptions.Add(
                        PluginContext.Operations.RegisterExternalOperation<Guid, string>(
                            "SbpPluginOperations",
                            "SmartGetSbpPaymentUrl",
                            context =>
                            {
                                PluginContext.Log.Info("SmartGetSbpPaymentUrl");
                                Guid orderId = context.Item1;
                                PayKeeperData dpaid = StorageData.GetData(orderId, OrderStatusEnum.PAID);
                                if (dpaid != null)
                                    return dpaid.response?.qr_link;
                                // Unlike GetSbpPaymentUrl, this creates or reuses the invoice
                                // directly through BillCheque and then looks for a NEW record. If
                                // BillCheque stored nothing, for example because the sum to pay is
                                // zero, the call fails with "NOT FOUND".
                                BillCheque(orderId);
                                PayKeeperData d = StorageData.GetData(orderId, OrderStatusEnum.NEW);
                                if (d == null)
                                    throw new Exception("NOT FOUND");
                                return d.response?.qr_link;
                            }
                        )
                    );
                _subscriptions.Add(
                        PluginContext.Operations.RegisterExternalOperation<string, string>(
                            "SbpPluginOperations",
                            "GetSbpPrepaymentPaymentUrl",
                            ctx =>
                            {
                                PluginContext.Log.Info("GetSbpPrepaymentPaymentUrl " + ctx.Item1);
                                // The argument is JSON for a QrRequest that carries orderId and
                                // sum.
                                var data = JsonConvert.DeserializeObject<QrRequest>(ctx.Item1);
                                // Puts the requested sum on the order as a payment of PaymentType,
                                // with min and max both fixed to that sum. GetSum inside
                                // BillCheque then returns exactly this amount as the sum to
                                // invoice.
                                SetType(
                                        type: PaymentType,
                                        orderId: data.orderId,
                                        sum: data.sum,
                                        min: data.sum,
                                        max: data.sum,
                                        operations: PluginContext.Operations,
                                        prepayment: false
                                    );
                                BillCheque(data.orderId);
                                PayKeeperData d = StorageData.GetData(data.orderId);
                                // A missing record gives "NOT FOUND". StorageData.Save persists
                                // the prepayment flag.
                                if (d == null) throw new Exception("NOT FOUND");
                                d.prepayment = true;
                                StorageData.Save();
                                return d.response?.qr_link;
                            }
                        )
                    );
                // Only the main terminal watches orders and registers the payment system. On other
                // terminals _paymentProcessor stays null.
                if (_isMainTerminal)
                {
                    _subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(this));
                    _paymentProcessor = new PaymentProcessor();
                    _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_paymentProcessor));
                }
                // Every payment type known to the host is logged as id and name. The same list is
                // used to check the forced ids below.
                var paymentTypes = PluginContext.Operations.GetPaymentTypes();
                var paymentTypesListed = string.Join("\n", paymentTypes.Select(x => string.Format("{0} - {1}", x.Id, x.Name)));

                PluginContext.Log.Info("======= PaymentTypes =======\n" + paymentTypesListed);

                // Each configured id must parse as a Guid and match an existing payment type. A
                // parse failure or an unknown id raises an error message for that entry only, and
                // the loop goes on. Guid.Empty entries are skipped without a message.
                foreach (string paymentTypeId in Settings.Default.forcedPaymentsTypesIds)
                {
                    try
                    {
                        Guid paymentTypeUidToCheck = Guid.Parse(paymentTypeId);
                        if (paymentTypeUidToCheck == Guid.Empty) continue;
                        IPaymentType existedPaymentType = paymentTypes.FirstOrDefault(x => x.Id == paymentTypeUidToCheck);
                        if (existedPaymentType == null) throw new Exception("Не удалось найти активный тип оплаты.");
                        PluginContext.Log.Info(string.Format("Added payment type({0} [{1}]) to forced payment types", existedPaymentType.Id, existedPaymentType.Name));
                        ForcedPaymentTypesIds.Add(paymentTypeUidToCheck);
                    }
                    catch (Exception exc)
                    {
                        PluginContext.Operations.AddErrorMessage($@"Ошибка при попытке проверить тип оплаты по Id({paymentTypeId})." + "\n" + exc.Message, PluginName);
                        PluginContext.Log.Error(string.Format("{0}", exc));
                    } 
                }
                // Start runs after the forced types are loaded and before the buttons are added.
                // It sets the QR size and correction and, on the main terminal, may shut the
                // plug-in down if no payment type is configured.
                Start();

                // Инициализация кнопок на экранах заказов
                if (Settings.Default.showPluginButton)
                {
                    PluginContext.Log.Info("Adding PayKeeper button to 3 screens...");
                    AddButtonToOrderEditScreen();
                    AddButtonToDeliveryEditScreen();
                    AddButtonToPaymentScreen();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("{0}", ex));
            }
        }
        /// <summary>
        /// Clears StornedOrders when the session closes. The printer and view manager passed with
        /// the event are not needed.
        /// </summary>
        private void CafeSessionClosing((IReceiptPrinter printer, IViewManager viewManager) tuple)
        {
            StornedOrders.Clear();
        }
        /// <summary>
        /// Runs when the host prints a bill and returns extra bill content, or null to print the
        /// bill unchanged. While walking non-deleted payments it stops for storned orders, for
        /// positive payments when RemovePrepays is off, and for externally processed, externally
        /// fiscalized, prepaid or processed payments. It also stops when the order has no type.
        /// Otherwise it creates a fresh invoice, plus a QR for an sbp psType, saves them on the
        /// order as OrderToCheck and returns the QR extension.
        /// </summary>
        private ChequeExtensions BillChequePrinting(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                // Deleted payments are ignored. Each remaining payment can end the method with a
                // warning and no QR.
                foreach (var payment in order.Payments.Where(x => x.Status != PaymentStatus.Deleted))
                {
                    if (StornedOrders.Contains(orderId))
                    {
                        PluginContext.Operations.AddWarningMessage($@"Невозможно сгенерировать QR для сторнированного заказа", PluginName);
                        PluginContext.Log.Warn(string.Format(
                                    "Order #{0} ({1}) not cheked. Order was storned earlier",
                                    order.Number,
                                    order.Id
                                )
                            );
                        return null;
                    }
                    if (!RemovePrepays && payment.Sum > 0)
                    {
                        PluginContext.Operations.AddWarningMessage($@"В заказе #{order.Number} присутсвуют платежи
QR-код на оплату не будет сгенерирован", PluginName);
                        PluginContext.Log.Warn(string.Format(
                                    "Order #{0} ({1}) not cheked. Order has payments and is configured without the ability to delete them",
                                    order.Number,
                                    order.Id
                                )
                            );
                        return null;
                    }

                    if ((payment.IsProcessedExternally || payment.IsFiscalizedExternally || payment.IsPrepay) || payment.Status == PaymentStatus.Processed)
                    {
                        PluginContext.Operations.AddWarningMessage($@"В заказе #{order.Number} присутсвуют проведенные платежи
QR-код на оплату не будет сгенерирован", PluginName);
                        PluginContext.Log.Warn(string.Format(
                                    "Order #{0} ({1}) not cheked. Because order has payment \"{2}\" processed externaly({3}), fiscalized extarnaly({4}), is prepay({5})",
                                    order.Number,
                                    order.Id,
                                    payment.Type.Name,
                                    payment.IsProcessedExternally,
                                    payment.IsFiscalizedExternally,
                                    payment.IsPrepay
                                )
                            );
                        return null;
                    }
                }
                if (order.OrderType == null)
                {
                    PluginContext.Operations.AddWarningMessage($@"Укажите тип для заказа {order.Number}", PluginName);
                    PluginContext.Log.Warn($"Specify the type for order {order.Number}");
                    return null;
                }
                if (order.IsBanquetOrder)
                {
                    PluginContext.Log.Info(
                        $"Order {order.Id} is IsBanquetOrder"
                    );
                }
                // Without handleAllOrdersTypes, only courier and car delivery orders get a QR;
                // other orders are logged and skipped.
                if (Settings.Default.handleAllOrdersTypes || order.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier || order.OrderType.OrderServiceType == OrderServiceTypes.DeliveryCar)
                {
                    try
                    {
                        PluginContext.Log.Info(string.Format(
                                    "Order {0} ({1}) in status {2}. Type {3} ({4})",
                                    order.Number,
                                    order.Id,
                                    order.Status,
                                    order.OrderType.Name,
                                    order.OrderType.OrderServiceType
                                )
                            );
                        if (order.Payments == null || order.Payments.Count == 0)
                        {
                            PluginContext.Log.Info("No payment types in order");
                        }
                        else
                        {
                            PluginContext.Log.Info(
                                "Payment types in order\n" +
                                string.Join(
                                    "\n",
                                    order.Payments.Select(
                                        x => string.Format(
                                            "{0} [{1}] - {2}",
                                            x.Type.Id,
                                            x.Type.Name,
                                            x.Sum
                                        )
                                    )
                                )
                            );
                        }
                        OrderToCheck orderToCheck = OrderExternalDataHelper.GetOrderToCheck(order.Id);
                        // The amount invoiced is the order total minus either only the forced
                        // payment types (RemovePrepays on) or all payments. Example with
                        // RemovePrepays on: a total of 1000 with a forced payment of 200 and
                        // another payment of 300 gives an invoice for 800, because the 300 is not
                        // subtracted.
                        decimal sum = order.ResultSum - (RemovePrepays ? order.Payments.Where(x => ForcedPaymentTypesIds.Contains(x.Type.Id)).Sum(x => x.Sum) : order.Payments.Sum(x => x.Sum));
                        string qrCode = "";
                        string qrLink = "";
                        long pkPaymentId = 0;
                        long pkInvoiceId = 0;
                        string pkInvoiceLink = "";
                        // A new invoice, valid for one hour, is requested on every bill print. If
                        // the response has no invoice_id, the cast below throws; the inner catch
                        // logs it and the method returns null.
                        JObject responseCreateInvoices = PayKeeperClient.CreateInvoice(
                                order,
                                sum,
                                DateTime.Now.AddHours(1)
                            );
                        pkInvoiceId = (long)responseCreateInvoices["invoice_id"];
                        pkInvoiceLink = responseCreateInvoices["invoice_url"]?.ToString();
                        // Only a psType that starts with "sbp", in any letter case, asks for a QR
                        // on the invoice link. Otherwise the payment id stays 0 and the QR fields
                        // stay empty, and AddedQrToBillCheque prints the invoice link instead.
                        if (Settings.Default.psType?.StartsWith("sbp", StringComparison.OrdinalIgnoreCase) ?? false)
                        {
                            Dictionary<string, object> requestParams = new Dictionary<string, object>
                            {
                                { "pstype", Settings.Default.psType },
                                { "returnFormat", "json" }
                            };
                            JObject responseCreateQrCode = PayKeeperClient.CreateQrCode(pkInvoiceLink, requestParams);
                            pkPaymentId = (long)responseCreateQrCode["payment_id"];
                            qrCode = responseCreateQrCode["qr_code"]?.ToString();
                            qrLink = responseCreateQrCode["qr_link"]?.ToString();
                        }
                        // On the first print for the order, a new OrderToCheck is built. Later
                        // prints update the stored one in place with the new invoice and QR.
                        if (orderToCheck == null)
                        {
                            orderToCheck = new OrderToCheck(order.Id, order.Number, sum, pkPaymentId, qrCode, qrLink, pkInvoiceId, pkInvoiceLink);

                        }
                        else
                        {
                            if (orderToCheck.OrderResultSum != sum)
                            {
                                PluginContext.Log.Info($"For order {orderToCheck.OrderNumber}(order sum:{orderToCheck.OrderResultSum}) order sum is changed to {sum}, change invoice number({orderToCheck.InvoiceNumber}).");
                                orderToCheck.OrderResultSum = sum;
                                // When the sum has changed, the invoice number gets a new
                                // four-digit prefix. A number starting with "55" has its first
                                // four digits raised by one, so 55011234 becomes 55021234. Any
                                // other number is prefixed with 5500, so 1234 becomes 55001234.
                                string prefix = "5500";
                                string number = orderToCheck.InvoiceNumber.ToString();
                                if (number.Substring(0, 2) == "55")
                                {
                                    prefix = (Int32.Parse(number.Substring(0, 4)) + 1).ToString();
                                    number = number.Substring(4);
                                }
                                orderToCheck.InvoiceNumber = Int64.Parse(prefix + number);
                                PluginContext.Log.Info($"For order {orderToCheck.OrderNumber} changed invoice number to {orderToCheck.InvoiceNumber}.");
                            }
                            orderToCheck.OrderId = order.Id;
                            orderToCheck.PkPaymentId = pkPaymentId;
                            orderToCheck.QrCode = qrCode;
                            orderToCheck.QrLink = qrLink;
                            orderToCheck.PkInvoiceId = pkInvoiceId;
                            orderToCheck.PkInvoiceLink = pkInvoiceLink;
                        }
                        // The OrderToCheck is written to the order's external data before the QR
                        // content is built, so it is kept even if building fails.
                        OrderExternalDataHelper.TryAddOrUpdate(order, orderToCheck);
                        return AddedQrToBillCheque(orderToCheck);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(string.Format("{0}", ex));
                    }
                }
                else
                {
                    PluginContext.Log.Warn(string.Format(
                                "Order #{0} ({1}) not cheked. Status \"{2}\", type \"{3}\" ({4})",
                                order.Number,
                                order.Id,
                                order.Status,
                                order.OrderType.Name,
                                order.OrderType.OrderServiceType
                            )
                        );
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("{0}", ex));
            }
            return null;
        }
        /// <summary>
        /// Turns an OrderToCheck into bill content: the QR link for an sbp psType, otherwise the
        /// invoice link, placed in the section named by _qrLocation. An empty link gives an empty
        /// ChequeExtensions, so nothing extra prints. An exception gives null and an error message
        /// that asks the operator to print again.
        /// </summary>
        private ChequeExtensions AddedQrToBillCheque(OrderToCheck orderToCheck)
        {
            ChequeExtensions extensions = new ChequeExtensions();
            try
            {
                PluginContext.Log.Info($"Try generate QR for order {orderToCheck.OrderNumber}({orderToCheck.InvoiceNumber}) for the sum {orderToCheck.OrderResultSum}");
                string qrData = (Settings.Default.psType?.StartsWith("sbp", StringComparison.OrdinalIgnoreCase) ?? false) ? orderToCheck.QrLink : orderToCheck.PkInvoiceLink;
                PluginContext.Log.Info("Formating QR completed. Try check...");
                if (!string.IsNullOrEmpty(qrData))
                {
                    PluginContext.Log.Info(qrData ?? "");
                    PluginContext.Log.Info("Generate QR completed. Try print...");
                    switch (_qrLocation)
                    {
                        case "BeforeHeader":
                            extensions.BeforeHeader = CreateXElementQR(qrData);
                            break;
                        case "AfterHeader":
                            extensions.AfterHeader = CreateXElementQR(qrData);
                            break;
                        case "BeforeFooter":
                            extensions.BeforeFooter = CreateXElementQR(qrData);
                            break;
                        default: // AfterFooter
                            extensions.AfterFooter = CreateXElementQR(qrData);
                            break;
                    }
                    PluginContext.Log.Info($"QR for order #{orderToCheck.OrderNumber} ({orderToCheck.InvoiceNumber}) for the sum {orderToCheck.OrderResultSum} printed.");
                }
                else
                {
                    PluginContext.Log.Warn($"QR for order #{orderToCheck.OrderNumber} ({orderToCheck.InvoiceNumber}) for the sum {orderToCheck.OrderResultSum} NOT printed. QR is empty.");
                }
            }
            catch (Exception ex)
            {
                string messageSuffix = "Повторите печать накладной.";
                // The message suffix is chosen by matching text in the exception or in its direct
                // inner exception only.
                if (ex.Message.Contains("Try get QR for storned order") || ex.InnerException != null && ex.InnerException.Message.Contains("Try get QR for storned order"))
                {
                    messageSuffix = "Невозможно сгенерировать QR для сторнированного заказа.";
                }
                PluginContext.Operations.AddErrorMessage($@"Не удалось сгенерировать QR для заказа '{orderToCheck.OrderNumber}' на сумму {orderToCheck.OrderResultSum}.
{messageSuffix}", PluginName);
                PluginContext.Log.Error($"Exception in generating QR:\n" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                return null;
            }
            return extensions;
        }
        /// <summary>
        /// Builds the print markup: a centred block with a text line before the QR, the qrcode
        /// element itself, and a text line after it. The element names of the two text lines come
        /// from the qrSizeBefore and qrSizeAfter settings. The QR uses whatever _qrSize and
        /// _qrCorrection hold at call time.
        /// </summary>
        public static XElement CreateXElementQR(string qrData)
        {
            return new XElement(
                "doc",
                new XElement(
                    "center",
                    new XElement(
                        Settings.Default.qrSizeBefore,
                        Settings.Default.qrTextBefore
                    ),
                new XElement(
                        "qrcode",
                        new XAttribute("size", _qrSize),
                        new XAttribute("correction", _qrCorrection),
                        qrData
                    ),
                new XElement(
                        Settings.Default.qrSizeAfter,
                        Settings.Default.qrTextAfter
                    )
                )
            );
        }
        /// <summary>
        /// Handles a closed or deleted order after a five-second wait, reading the order again so
        /// payments added in the meantime are seen. Nothing happens if the order is gone or holds a
        /// positive payment of PayKeeperPaymentType. Otherwise any data stored on the order under
        /// PluginName is removed.
        /// </summary>
        private async Task ProcessOrderClosedWithDelayAsync(IOrder order)
        {
            const int delayInMilliseconds = 5000;
            // Each order id is tracked while it is processed, so repeats of an id already being
            // processed are skipped.
            lock (_processingClosedOrderLock)
            {
                if (!_processingClosedOrderIds.Add(order.Id))
                    return;
            }
            try
            {
                // ConfigureAwait(false) lets the rest of the method continue on a pool thread.
                await Task.Delay(delayInMilliseconds).ConfigureAwait(false);
                var currentOrder = PluginContext.Operations.TryGetOrderById(order.Id);
                if (currentOrder == null)
                    return;
                PluginContext.Log.Info(string.Format(
                            "Order {0} ({1}) was {2}",
                            currentOrder.Number,
                            currentOrder.Id,
                            currentOrder.Status
                        )
                    );
                if (currentOrder.Payments.Any(
                        x =>
                            x.Type.Id == PayKeeperPaymentType.Id &&
                            x.Sum > 0
                    )
                )
                    return;
                var externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, PluginName);
                if (!string.IsNullOrEmpty(externalData))
                {
                    PluginContext.Log.Info("Order closed not through PayKeeper");
                    OrderExternalDataHelper.DeleteOrderInfo(currentOrder.Id);
                }
                    
            }
            catch (Exception ex)
            {
                // Removing data from an order that was itself deleted fails with this message.
                // That case is logged without the stack trace; every other error is logged with
                // it.
                if (ex.Message.Contains("Cannot change external data of deleted order"))
                {
                    PluginContext.Log.Error(string.Format(
                                "Cannot update deleted order {0} {1}: {2}",
                                order.Number,
                                order.Id,
                                ex.Message
                            )
                        );
                }
                else
                {
                    PluginContext.Log.Error(string.Format(
                                "Error processing order {0} {1}: {2}",
                                order.Number,
                                order.Id,
                                ex
                            )
                        );
                }
            }
            finally
            {
                // Releasing the id in finally lets a later close event for the same order be
                // handled again, even after an error.
                lock (_processingClosedOrderLock)
                {
                    _processingClosedOrderIds.Remove(order.Id);
                }
            }
        }
        /// <summary>
        /// Reacts to order changes on the main terminal. A deleted order loses its stored invoice
        /// record at once. After that, only Changed events for closed or deleted orders go on to
        /// hide the QR window and start the delayed close check on a pool thread, which this method
        /// does not wait for.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            var order = value.Entity;
            if (order.Status == OrderStatus.Deleted)
            {
                PayKeeperData d = StorageData.GetData(order.Id);
                if (d != null)
                {
                    StorageData.RemoveData(order.Id);
                }
                PluginContext.Log.Warn(string.Format("Order deleted {0}", order.Id));
            }
            
            if (value.EventType != EntityEventType.Changed ||
                (order.Status != OrderStatus.Closed && order.Status != OrderStatus.Deleted))
                return;
            // Hides the QR window; the return value is not used.
            CheckOrderAndReturn(order.Id);
            if (!(order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)) return;
            PluginContext.Log.Warn(string.Format(
                        "Order {0} {1} {2}",
                        order.Status,
                        order.Number,
                        order.Id
                    )
                );
            // Started without waiting for it. ProcessOrderClosedWithDelayAsync catches its own
            // errors, and its five-second delay does not hold up the notification thread.
            Task.Run(async () =>
            {
                await ProcessOrderClosedWithDelayAsync(order).ConfigureAwait(false);
            });
        }
        /// <summary>
        /// Logs an exception that no task observed and attaches the company, the terminal group
        /// name and id, and a type tag to exception.Data.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            var exception = e.Exception;
            PluginContext.Log.Error("Unobserved exception in task scheduler", exception);
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            exception.Data.Add("CompanyName", restaurant.CompanyName);
            exception.Data.Add("TerminalsGroupName", terminalsGroup.Name);
            exception.Data.Add("TerminalsGroupID", terminalsGroup.Id);
            exception.Data.Add("ExceptionType", "TaskScheduler_UnobservedTaskException");
        }
        /// <summary>
        /// Does the same as the task handler, for exceptions unhandled anywhere in the app domain.
        /// The restaurant and terminal group are read from the host at the moment of the failure.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = (Exception)e.ExceptionObject;
            PluginContext.Log.Error("Unhandled exception in app domain", exception);
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            exception.Data.Add("CompanyName", restaurant.CompanyName);
            exception.Data.Add("TerminalsGroupName", terminalsGroup.Name);
            exception.Data.Add("TerminalsGroupID", terminalsGroup.Id);
            exception.Data.Add("ExceptionType", "CurrentDomain_UnhandledException");
        }
        /// <summary>
        /// Set by the ScreenChanged subscription through OnNext(IScreen), so it holds the last
        /// screen reported.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }
        public void OnNext(IScreen value) => CurrentScreen = value;
        /// <summary>
        /// Errors and completion from either notification stream are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
        }
        public void OnCompleted()
        {
        }
        /// <summary>
        /// Hides the QR window shown by Helper.Show and always returns null. A failure to hide is
        /// logged and does not reach OnNext.
        /// </summary>
        private static ChequeExtensions CheckOrderAndReturn(Guid orderId)
        {
            try
            {
                Helper.Hide();
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
            return null;
        }
        /// <summary>
        /// Creates or reuses an invoice and SBP QR for the unpaid part of an order, then shows or
        /// prints it. A stored record with the same sum is reused; one with a different sum is
        /// marked CANCELED and a new invoice is made. Output goes on the pre-bill as an extension
        /// when printOnPrecheque is set, otherwise to the report printer when printOnReceiptPrinter
        /// is set. Errors are logged and give null.
        /// </summary>
        public ChequeExtensions BillCheque(Guid orderId)
        {
            lock (_lockObject)
            {
                try
                {
                    PluginContext.Log.Info("BillCheque " + orderId.ToString());
                    IOrder order = PluginContext.Operations.GetOrderById(orderId);  
                    // GetSum returns the amount of an existing PaymentType payment if there is
                    // one, so a prepayment request sets the invoiced sum.
                    decimal sum = GetSum(order);
                    // A zero or negative sum means nothing is left to pay, so no invoice is
                    // created.
                    if (sum <= decimal.Zero) return null;
                    PayKeeperData d = StorageData.GetData(orderId);
                    if (d?.response != null)
                    {
                        // The stored QR is reused only on an exact decimal match. For example,
                        // 500.00 stored and 500 now are equal; 500 and 499.99 are not.
                        if (d.sum == sum)
                        {
                            XElement qr = CreateXElementQR(d.response.qr_link);
                            Helper.Show(d.response.qr_link, sum);
                            if (Settings.Default.printOnPrecheque)
                            {
                                PluginContext.Log.Info("Printing on precheque" + d.response.qr_link);
                                var extensions = new ChequeExtensions();
                                switch (_qrLocation)
                                {
                                    case "BeforeHeader":
                                        extensions.BeforeHeader = qr;
                                        break;
                                    case "AfterHeader":
                                        extensions.AfterHeader = qr;
                                        break;
                                    case "BeforeFooter":
                                        extensions.BeforeFooter = qr;
                                        break;
                                    default: // AfterFooter
                                        extensions.AfterFooter = qr;
                                        break;
                                }
                                return extensions;
                            }

                            if (!Settings.Default.printOnReceiptPrinter) return null;
                            PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), qr);
                        } else
                        {
                            // The old record stays in storage but is marked CANCELED before a
                            // replacement is requested.
                            d.status = OrderStatusEnum.CANCELED;
                            StorageData.Save();
                            PluginContext.Log.Info("Cancel prev qr");
                        }
                    }
                    JObject response = PayKeeperClient.CreateInvoice(order, sum, DateTime.Now.AddHours(1));
                    long invoiceId = (long)response["invoice_id"];
                    string url = response["invoice_url"]?.ToString();
                    // The QR type here is fixed to sbp_default, unlike BillChequePrinting, which
                    // uses the psType setting.
                    var initialProperties = new Dictionary<string, object>
                    {
                        { "pstype", "sbp_default" },
                        { "returnFormat", "json" }
                    };
                    var qrResponse = PayKeeperClient.GetQrCode(url, initialProperties, out var message);
                    // A non-empty message from GetQrCode aborts without storing anything, even if
                    // a QR came back.
                    if (!string.IsNullOrEmpty(message)) return null;
                    if (qrResponse != null)
                    {
                        // The record is saved before anything is shown or printed, so
                        // GetSbpPaymentUrl callers can find it even if printing fails.
                        StorageData.AddData(new PayKeeperData { orderId = orderId, response = qrResponse, sum = sum });
                        StorageData.Save();
                        PayKeeperData storedData = StorageData.GetData(orderId);
                        // The QR window is skipped for delivery orders and when _useFz54 is set.
                        if (!_useFz54 && !(order is IDeliveryOrder))
                            Helper.Show(qrResponse.qr_link, sum);
                        // The printed flag lets only the first call for a stored record produce
                        // printed output; later calls return null after the window step.
                        if (storedData.printed)
                            return null;
                        storedData.printed = true;
                        var qr = CreateXElementQR(qrResponse.qr_link);
                        if (Settings.Default.printOnPrecheque)
                        {
                            PluginContext.Log.Info("Printing on precheque" + qrResponse.qr_link);
                            var extensions = new ChequeExtensions();
                            switch (_qrLocation)
                            {
                                case "BeforeHeader":
                                    extensions.BeforeHeader = qr;
                                    break;
                                case "AfterHeader":
                                    extensions.AfterHeader = qr;
                                    break;
                                case "BeforeFooter":
                                    extensions.BeforeFooter = qr;
                                    break;
                                default: // AfterFooter
                                    extensions.AfterFooter = qr;
                                    break;
                            }
                            return extensions;
                        }
                        if (!Settings.Default.printOnReceiptPrinter) return null;
                        PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), qr);
                    }
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Error(exception.ToString());
                }
            }
            return null;
        }
        /// <summary>
        /// Walks the payments in order. Reaching a payment of PaymentType returns its sum at once;
        /// any other payment is subtracted from the total first. Example: a total of 1000 with cash
        /// 300 and no PaymentType payment gives 700. A total of 1000 with cash 300 followed by a
        /// PaymentType payment of 500 gives 500. PaymentType is fetched from the host on every
        /// iteration.
        /// </summary>
        private decimal GetSum(IOrder order)
        {
            decimal r = order.ResultSum;
            foreach (IPaymentItem payment in order.Payments)
            {
                if (payment.Type.Id == PaymentType.Id) return payment.Sum;
                r -= payment.Sum;
            }
            return r;
        }
        /// <summary>
        /// Logs the terminal role and the open orders, then checks the QR size and correction
        /// settings. On the main terminal it binds PayKeeperPaymentType and starts the invoice
        /// status timer. Any error that escapes the inner try blocks posts an error message and
        /// shuts the plug-in down.
        /// </summary>
        private void Start()
        {
            try
            {
                PluginContext.Log.Info("======= Is " + (_isMainTerminal ? "" : "NOT ") + "Main Terminal =======");

            // Список активных (открытых) заказов
            var orders = PluginContext.Operations.GetOrders(withCourierData: false, withCookingDetails: false);
                // i numbers the orders in the log from 1. A failure on one order is logged, and
                // the rest are still listed.
                int i = 0;
                if (orders != null && orders.Count() > 0)
                {
                    string ordersstring = string.Format("Open {0} orders:", orders.Count());

                    foreach (var e in orders)
                    {
                        try
                        {
                            i++;
                            string ordertype = e is IDeliveryOrder ? "Delivery order " : "Table order ";
                            string delstr = e is IDeliveryOrder ? "(" + (e as IDeliveryOrder).DeliveryId.ToString() + ")" : "";

                            ordersstring += string.Format(
                                    "\n{0}.{1}#{2} ({3}){4} - status \"{5}\", type \"{6}\" ({7})",
                                    i, // Номер по порядку
                                    ordertype, // Тип (Доставка/Стол)
                                    e?.Number, // Номер внутри текущей смены
                                    e?.Id, // Номер
                                    delstr,
                                    e?.Status,
                                    e?.OrderType?.Name, // Тип заказа
                                    e?.OrderType?.OrderServiceType // Встроенный тип заказа (доставка/заказ/самовывоз/фастфуд/на вынос/поэтапная доставка/банкет)
                                );
                        }
                        catch (Exception exception)
                        {
                            PluginContext.Log.Error(string.Format("{0}", exception));
                        }
                    }
                    PluginContext.Log.Info(ordersstring);
                }
                else
                {
                    PluginContext.Log.Info("Cannot find open orders.");
                }

                PluginContext.Log.Info("Setting QR size and correction...");

                try
                {
                    // The setting is trimmed and lower-cased and must equal one of the five names
                    // exactly. A null setting throws inside the try, and the default "small"
                    // stays.
                    string qrSize = new List<string> { "tiny", "small", "normal", "large", "extralarge" }.FirstOrDefault(x => x == Settings.Default.qrSize.Trim().ToLower());
                    if (string.IsNullOrEmpty(qrSize))
                    {
                        PluginContext.Log.Info($"Set to default, size can be one of the following: \"tiny\", \"small\", \"normal\", \"large\", \"extra large\".");
                    }
                    else
                    {
                        _qrSize = qrSize;
                    }
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Warn(string.Format("{0}", exception));
                }

                try
                {
                    // Compared without regard to letter case, so "HIGH" is accepted and stored as
                    // "high". No match keeps "medium".
                    string qrCorrection = new List<string> { "low", "medium", "high", "ultra" }.FirstOrDefault(x => x.Equals(Settings.Default.qrCorrection.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrEmpty(qrCorrection))
                    {
                        PluginContext.Log.Info($"Set to default, correction can be one of the following: \"low\", \"medium\", \"high\", \"ultra\".");
                    }
                    else
                    {
                        _qrCorrection = qrCorrection;
                    }
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Warn(string.Format("{0}", exception));
                }

                PluginContext.Log.Info("qrSize = " + _qrSize + "  |  qrCorrection = " + _qrCorrection);

                if (_isMainTerminal)
                {
                    try
                    {
                        // Список активных внешних способов оплаты
                        var paymentTypes = PluginContext.Operations.GetActivePaymentTypes(PluginName);
                        // Only the first active payment type for PluginName is used. If none is
                        // found, the plug-in asks the host to shut down.
                        PayKeeperPaymentType = paymentTypes.FirstOrDefault();
                        if (PayKeeperPaymentType == null)
                        {
                            PluginContext.Log.Error("It is necessary to set up an external payment type with the type \"PayKeeperSbp\"");
                            PluginContext.Operations.AddErrorMessage("Необходимо настроить внешний тип оплаты с типом \"PayKeeperSbp\". Плагин остановлен..", PluginName);
                            PluginContext.Shutdown("Plugin is not configured.");
                        }
                    }
                    catch (Exception)
                    {
                        PluginContext.Log.Error("Cannot find payment type with type \"PayKeeperSbp\"");
                        PluginContext.Operations.AddErrorMessage("Не найден внешний тип оплаты с типом \"PayKeeperSbp\". Плагин остановлен..", PluginName);
                        PluginContext.Shutdown("Plugin is not configured.");
                    }

                    PluginContext.Log.Info($"Used payment type: \"{PayKeeperPaymentType.Name}\"");

                    CheckInvoicesStatusTimer.StartTimer();               
                }

                PluginContext.Operations.AddNotificationMessage("PayKeeperSbp V9 плагин запущен!", PluginName);
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage($@"PayKeeperSbp V9 - не удалось запустить плагин!
{(ex.InnerException != null ? ex.InnerException.Message : ex.Message)}", PluginName);
                PluginContext.Log.Error(string.Format("{0}", ex));
                PluginContext.Shutdown();
            }
        }
        /// <summary>
        /// Добавление кнопки на экран редактирования заказа из зала
        /// </summary>
        private void AddButtonToOrderEditScreen()
        {
            try
            {
                // The returned disposable is kept so Dispose can remove the button. On failure the
                // field stays null, which Dispose handles through its null-conditional call.
                _orderEditButton = PluginContext.Operations.AddButtonToOrderEditScreen(
                    PluginName,
                    OnOrderEditButtonClicked,
                    PluginButtonIcon
                );

                PluginContext.Log.Info("PayKeeper button added successfully");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Failed to add PayKeeper button: {ex}");
            }
        }

        /// <summary>
        /// Добавление кнопки на экран редактирования доставки
        /// </summary>
        private void AddButtonToDeliveryEditScreen()
        {
            try
            {
                // The button id and its disposable are kept, and Dispose removes the button
                // through the disposable.
                var (buttonId, disposable) = PluginContext.Operations.AddButtonToDeliveryOrderEditScreen(
                    PluginName,
                    false,
                    true,
                    OnDeliveryOrderEditButtonClicked,
                    PluginButtonIcon
                );

                _deliveryOrderEditButtonId = buttonId;
                _deliveryOrderEditButton = disposable;

                PluginContext.Log.Info($"PayKeeper button added to delivery order edit screen with ID: {buttonId}");
            }
            catch (FileNotFoundException ex) when (ex.FileName.Contains("Brarovo.Front.Api.V9"))
            {
                PluginContext.Log.Warn("V9 API not available. Delivery order button skipped.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Failed to add PayKeeper button to delivery order edit screen: {ex}");
            }
        }

        /// <summary>
        /// Добавление кнопки на экран оплаты
        /// </summary>
        private void AddButtonToPaymentScreen()
        {
            try
            {
                var (buttonId, disposable) = PluginContext.Operations.AddButtonToPaymentScreen(
                    PluginName,
                    false,
                    true,
                    OnPaymentButtonClicked,
                    PluginButtonIcon
                );

                _paymentEditButtonId = buttonId;
                _paymentEditButton = disposable;

                PluginContext.Log.Info($"PayKeeper button added successfully to payment screen with ID: {buttonId}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Failed to add PayKeeper button: {ex}");
            }
        }
        /// <summary>
        /// Формирование ссылки счёта на оплату и принудительное выполнение плана печати и отправки по email
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="os">Сессия манипуляции заказами</param>
        /// <param name="vm">Менеджер визуальных компонентов</param>
        private void GenerateAndSendPaymentLink(IOrder order, IOperationService os, IViewManager vm)
        {
            try
            {
                PluginContext.Log.Info($"Creating payment link for order #{order.Number}");

                //  Проверяем, есть ли уже проведенные платежи
                if (order.Payments.Any(x => x.IsProcessedExternally || x.IsFiscalizedExternally))
                {
                    vm.ShowOkPopup("Внимание", "В заказе есть проведенные платежи.\nДействие не может быть выполнено.");
                    return;
                }

                //  Получаем сумму для оплаты
                decimal sum = order.ResultSum - order.Payments.Sum(x => x.Sum);
                // Every payment, of any type, is subtracted. For example, a total of 1200 with one
                // 200 payment leaves 1000 to invoice. Payments that cover the total stop here with
                // a notice.
                if (sum <= 0)
                {
                    vm.ShowOkPopup("Внимание", "Сумма для оплаты равна 0.\nДействие не требуется.");
                    return;
                }

                //  Создаём счёт в PayKeeper
                var response = PayKeeperClient.CreateInvoice(order, sum, DateTime.Now.AddHours(1));
                long invoiceId = (long)response["invoice_id"];
                string url = response["invoice_url"]?.ToString();

                //  Сохраняем данные счёта
                OrderToCheck orderToCheck = new OrderToCheck(order.Id, order.Number, sum, 0, "", "", invoiceId, url);
                // The OrderToCheck has payment id 0 and empty QR fields because only an invoice
                // link exists. It is written through the caller's operation service, and a failed
                // write stops before any email is sent.
                if (!OrderExternalDataHelper.TryAddOrUpdate(order, orderToCheck, os, out string error))
                {
                    vm.ShowErrorPopup($"Ошибка записи данных созданного счёта в заказ: {error}");
                    return;
                }

                //  Отправляем счёт на email
                if (!PayKeeperClient.SendEmail(invoiceId, out error))
                {
                    // A failed email still leaves a valid invoice, so the popup shows both the
                    // link and the error.
                    vm.ShowOkPopup(
                        "Проблема",
                        $"Счёт создан, но отправить его на Email клиента не удалось!\nСсылка на счёт: {url}\nОшибка: {error}"
                    );
                }
                else
                {
                    // Only the email from GetClientInfo is shown; the other two values are
                    // discarded.
                    var (email, _, _) = PayKeeperClient.GetClientInfo(order);
                    vm.ShowOkPopup("Успех", $"Счёт на оплату создан и отправлен на Email {email}!\nСсылка на счёт: {url}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error creating payment link: {ex}");
                vm.ShowErrorPopup($"Ошибка создания счёта на оплату: {ex.Message}");
            }
        }
        /// <summary>
        /// Activates a payment tag for the unpaid sum for five minutes, starts a background payment
        /// check, and blocks on a popup until the operator closes it. Whichever button is pressed,
        /// the timers are stopped and the tag is deactivated afterwards. The deactivation popup
        /// appears only if neither callback has run.
        /// </summary>
        private void ActivationActiveTag(IOrder order, IOperationService os, IViewManager vm)
        {
            try
            {
                decimal sum = order.ResultSum - order.Payments.Sum(p => p.Sum);
                if (sum <= 0)
                {
                    UiHelper.ShowOkPopupSafe("Проблема", "Метка не готова к активации, так как сумма к оплате равна нулю.\nВозможно не добавлены позиции в заказ.", "OK");
                    return;
                }
                // If this order is already being checked, all running checks are stopped before
                // the tag is activated again.
                if (ActiveTagTimerManager.IsOrderBeingChecked(order.Id))
                {
                    ActiveTagTimerManager.StopAllTimers();
                }
   
                JObject response = PayKeeperClient.ActivationActiveTag(order, sum, DateTime.Now.AddMinutes(5));
                long paymentId = (long)response["payment_id"];

                // Для фоновой проверки
                bool cancelPaymentProcess = true;
                // The callbacks below capture these locals. A success or error callback clears
                // cancelPaymentProcess, which suppresses the deactivation popup at the end.
                string resultPaymentProcess = $"Получение оплаты по метке для заказа {order.Number} остановлено!";

                // Запуск проверки
                ActiveTagTimerManager.StartPaymentCheck(
                    order.Id,
                    paymentId,
                    os,
                    vm,
                    (orderId, vmCallback) =>
                    {
                        cancelPaymentProcess = false;
                        resultPaymentProcess = $"Оплата по метке для заказа {order.Number} успешно получена!";
                        PluginContext.Log.Info($"Payment received for order {orderId}");
                        PluginContext.Operations.AddNotificationMessage(resultPaymentProcess, PluginName);
                        vmCallback.ShowOkPopup("Оплата получена", resultPaymentProcess);
                    },
                    (orderId, vmCallback, errorMessage) =>
                    {
                        cancelPaymentProcess = false;
                        resultPaymentProcess = $"Оплату по метке для заказа {order.Number} проверить не удалось: {errorMessage}";
                        PluginContext.Log.Error($"Payment verification error for order {orderId}: {errorMessage}");
                        PluginContext.Operations.AddErrorMessage(resultPaymentProcess, PluginName);
                        vmCallback.ShowOkPopup("Ошибка проверки оплаты", resultPaymentProcess);
                    }
                );
                vm.ChangeProgressBarMessage("Метка активна");
                // Blocks until the operator presses a button. The result is only logged, since
                // both buttons lead to the same deactivation.
                bool wait_popup = vm.ShowOkCancelPopup(
                    title: "Метка активна",
                    message: $"Можно сканировать метку для оплаты платежа {paymentId}. Не закрывайте окно, пока не появится уведомление об успешной оплате!\n" +
                             "Нажмите кнопку Закрыть, если уведомление об успешной оплате уже получено. Метка будет деактивирована.\n" +
                             "Нажмите кнопку Отменить, если желаете отменить ожидание оплаты. Метка будет деактивирована.",
                    buttonOkText: "Закрыть",
                    buttonCancelText: "Отменить"
                );
                PluginContext.Log.Info($"Result action tag popup: {wait_popup}");
                ActiveTagTimerManager.StopAllTimers();
                JObject resp_deactivation = PayKeeperClient.DeactivationActiveTag(order);
                var deactivation_result = (string)resp_deactivation["result"];
                // The popup appears only when deactivation reported success and no success or
                // error callback has run.
                if (deactivation_result == "success" && cancelPaymentProcess == true)
                {
                    PluginContext.Log.Info($"Payment processing by tag for order {order.Number} has been stopped!");
                    vm.ShowOkPopup("Деактивация метки", $"Метка деактивирована. {resultPaymentProcess}");
                }
            }
            catch (Exception ex)
            {
                // Timers are stopped on any error too, so no check keeps running after the method
                // returns.
                ActiveTagTimerManager.StopAllTimers();
                PluginContext.Log.Error($"Error checking status: {ex}");
                vm.ShowErrorPopup($"Ошибка проверки статуса: {ex.Message}");
            }
        }
        #region Обработчики событий кнопок
        /// <summary>
        /// Событие обработки нажатия кнопки на экране оформления заказа из зала
        /// </summary>
        /// <param name="args">Аргументы события для доступа к заказу, управлению и менеджеру визуальных компонентов</param>
        private void OnOrderEditButtonClicked(
            (IOrder Order,
            IOperationService OperationService,
            IViewManager ViewManager) args
        )
        {
            ShowActionDialogWithDescriptions(args.Order, args.OperationService, args.ViewManager);
        }

        /// <summary>
        /// Событие обработки нажатия кнопки на экране оформления доставки
        /// </summary>
        /// <param name="tuple">Кортеж аргументов события</param>
        private void OnDeliveryOrderEditButtonClicked(
            (IDeliveryOrder Order,
            IOperationService OperationService,
            IViewManager ViewManager,
            (Guid PointId, string PointName, bool IsInVirtualKeyboardZone, string Anchor) Point) tuple)
        {
            // All three buttons open the same chooser; the delivery and payment handlers ignore
            // the point data they receive.
            ShowActionDialogWithDescriptions(tuple.Order, tuple.OperationService, tuple.ViewManager);
        }

        /// <summary>
        /// Событие обработки нажатия кнопки на экране оплаты
        /// </summary>
        /// <param name="tuple">Кортеж аргументов события</param>
        private void OnPaymentButtonClicked(
            (IOrder Order,
            IOperationService OperationService,
            IViewManager ViewManager,
            (Guid PointId, string PointName, bool IsInVirtualKeyboardZone, string Anchor) Point) tuple)
        {
            ShowActionDialogWithDescriptions(tuple.Order, tuple.OperationService, tuple.ViewManager);
        }
        #endregion
        #region Общая логика объединенного диалога
        /// <summary>
        /// Событие отображения диалога с действиями и их описаниями
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="os">Менеджер оперций</param>
        /// <param name="vm">Менеджер визуальных компонетов</param>
        private void ShowActionDialogWithDescriptions(IOrder order, IOperationService os, IViewManager vm)
        {
            try
            {
                PluginContext.Log.Info($"PayKeeper button clicked for {order.OrderType.OrderServiceType} #{order.Id}");

                // Создаем список действий с описаниями
                var actions = new List<(string DisplayName, string Description, Action<IOrder, IOperationService, IViewManager> Action)>
                {
                    ("💰 Отправить счёт по Email", "Отправка ссылки счёта по Email",(ord, ops, view) => GenerateAndSendPaymentLink(ord, ops, view))
                };
                // The tag action is listed only when the activeTag setting is on. Chooser indexes
                // follow the list order: index 0 is always the email action, and index 1 is the
                // tag action when present.
                if (Settings.Default.activeTag)
                {
                    actions.Add(("💳 Активировать метку", "Активировать метку для оплаты", (ord, ops, view) => ActivationActiveTag(ord, ops, view)));
                }

                var displayList = actions.Select(a => $"{a.DisplayName}\n  {a.Description}").ToList();

                int choice = vm.ShowChooserPopup(
                    $"Заказ {order.OrderType.Name} #{order.Number} - PayKeeper",
                    displayList,
                    -1,
                    ButtonWidth.Medium
                );

                // Отработка выбора действия
                if (choice >= 0)
                {
                    // A negative choice runs nothing; a valid index picks the action at the same
                    // position in the list built above.
                    var selectedAction = actions[choice];
                    // An error inside the chosen action gets its own popup and log entry and does
                    // not reach the outer handler.
                    try
                    {
                        selectedAction.Action(order, os, vm);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"Error executing PayKeeper button action: {ex}");
                        vm.ShowErrorPopup($"Ошибка: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in PayKeeper button handler: {ex}");
                vm.ShowErrorPopup($"Ошибка: {ex.Message}");
            }
        }
        #endregion
        /// <summary>
        /// Removes the buttons, disposes every subscription and registration, and unhooks the
        /// exception handlers. It ends the UI dispatcher only if this plug-in started it.
        /// Null-conditional calls cover buttons that were never added.
        /// </summary>
        public void Dispose()
        {
            _orderEditButton?.Dispose();
            _deliveryOrderEditButton?.Dispose();
            _paymentEditButton?.Dispose();
            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            ShutdownUiDispatcher();
        }
        public static IPaymentType PaymentType
        {
            // Looked up from the host on every read. It is null when no active payment type
            // matches the key.
            get
            {
                // _paymentProcessor is set only on the main terminal; elsewhere the plug-in's own
                // name is the same payment system key.
                return PluginContext.Operations.GetActivePaymentTypes(_paymentProcessor?.PaymentSystemKey ?? PluginName)?.FirstOrDefault();
            }
        }
        /// <summary>
        /// Makes the order hold the given payment type with the given sum. It changes or deletes an
        /// existing payment or adds a new one, then submits the edit session authenticated with the
        /// PIN from settings. A zero sum deletes an existing payment and adds nothing when there is
        /// none.
        /// </summary>
        public static void SetType(
            IPaymentType type,
            Guid orderId,
            decimal sum,
            decimal min,
            decimal max,
            IOperationService operations,
            bool prepayment = false
        )
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            IEditSession session = operations.CreateEditSession();
            // Only the first payment of this type is edited.
            IPaymentItem payment = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (payment != null)
            {
                if (sum == decimal.Zero)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", payment.Type.Name);
                    session.DeletePaymentItem(payment, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", payment.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, payment, order);
                }
                operations.SubmitChanges(
                    session,
                    operations.AuthenticateByPin(Settings.Default.iikoUserPin)
                );
            }
            else
            {
                // Nothing is submitted on this path, so the edit session is simply dropped.
                if (sum == decimal.Zero) return;
                // Before adding, the reserve linked to the order and the order's guest count are
                // raised to the larger of the two. Example: a reserve for 4 with 6 guests raises
                // the reserve to 6. A reserve for 4 with 2 guests sets the order's estimated count
                // to 4. An order with no guest list also takes the reserve's count, since the null
                // comparison falls to the else branch.
                IReadOnlyList<IReserve> l = PluginContext.Operations.GetReserves();
                IReserve r = l?.FirstOrDefault(x => x.Order?.Id == order.Id);
                if (r != null)
                {
                    if (r.GuestsCount != order.Guests?.Count)
                    {
                        if (order.Guests?.Count > r.GuestsCount)
                            session.ChangeReserveGuestsCount(order.Guests.Count, r);
                        else
                            session.ChangeEstimatedOrderGuestsCount(r.GuestsCount, order);
                    }
                }
                // A prepayment is added as an external payment item; otherwise a plain payment
                // item is added. Either one is submitted in the same session as any guest count
                // change.
                if (prepayment)
                {
                    PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);
                    session.AddExternalPaymentItem(sum, false, null, null, type, order, null);
                    operations.SubmitChanges(
                        session,
                        operations.AuthenticateByPin(Settings.Default.iikoUserPin)
                    );
                }
                else
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    session.AddPaymentItem(sum, null, type, order);
                    operations.SubmitChanges(
                        session,
                        operations.AuthenticateByPin(Settings.Default.iikoUserPin)
                    );
                }
            }
        }
    }
}
