// Stand-in for the POS host: keeps orders, reserves, clients, payment types, terminals and users in
// memory and serves the plug-in API over them. Creating a FrontHost puts it into PluginContext.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public sealed class FrontHost : IOperationService, IIntegrationService
    {
        private readonly string _dataFolder;
        private readonly List<Order> _orders = new List<Order>();
        private readonly Dictionary<string, Delegate> _externalOperations = new Dictionary<string, Delegate>();

        public FrontHost(string dataFolder)
        {
            _dataFolder = Directory.CreateDirectory(dataFolder).FullName;
            PluginContext.Host = this;
            PluginContext.Log = Log;
            PluginContext.Operations = this;
            PluginContext.Notifications = Notifications;
            PluginContext.Integration = this;
        }

        public ConsoleLog Log { get; } = new ConsoleLog();
        public HostNotifications Notifications { get; } = new HostNotifications();
        public ViewManager ViewManager { get; } = new ViewManager();
        public Printer ReportPrinter { get; } = new Printer();
        public Restaurant Restaurant { get; } = new Restaurant { Name = "Зал", CompanyName = "Ресторан" };
        public Terminal HostTerminal { get; set; }
        public List<Terminal> Terminals { get; } = new List<Terminal>();
        public List<Reserve> Reserves { get; } = new List<Reserve>();
        public List<Client> Clients { get; } = new List<Client>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<User> Users { get; } = new List<User>();
        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();
        public List<(string Screen, string Caption, Delegate Callback)> Buttons { get; } = new List<(string, string, Delegate)>();
        public List<string> ShutdownReasons { get; } = new List<string>();
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> Warnings { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> NotificationMessages { get; } = new ConcurrentQueue<string>();
        /// <summary>The order open on the cashier's screen, if any.</summary>
        public Guid? EditedOrderId { get; set; }

        public T Add<T>(T order) where T : Order
        {
            lock (_orders) _orders.Add(order);
            return order;
        }

        internal Order Find(Guid orderId)
        {
            lock (_orders) return _orders.FirstOrDefault(o => o.Id == orderId);
        }

        private void Check(ICredentials credentials)
        {
            if (!(credentials is Credentials c) || !Users.Exists(u => u.Pin == c.User.Pin))
                throw new UnauthorizedAccessException("Credentials are not valid");
        }

        private IDisposable Keep<T>(List<T> list, T item)
        {
            lock (list) list.Add(item);
            return Disposable.Create(() => { lock (list) list.Remove(item); });
        }

        public string GetDataStorageDirectoryPath() => _dataFolder;

        public IOrder GetOrderById(Guid orderId) => Find(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found");

        public IOrder TryGetOrderById(Guid orderId) => Find(orderId);

        public IReadOnlyList<IOrder> GetOrders(bool withCourierData = false, bool withCookingDetails = false)
        {
            lock (_orders) return _orders.ToList<IOrder>();
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_orders) return Find(order.Id)?.ExternalData.TryGetValue(key, out var item) == true ? item.Value : null;
        }

        public IReadOnlyList<IReserve> GetReserves() => Reserves.ToList<IReserve>();

        public IClient GetClientById(Guid clientId) => Clients.FirstOrDefault(c => c.Id == clientId);

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes.ToList<IPaymentType>();

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey)
            => PaymentTypes.Where(t => t.IsActive && t.PaymentSystemKey == paymentSystemKey).ToList<IPaymentType>();

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => u.Pin == pin) ?? throw new UnauthorizedAccessException("Unknown PIN");
            return new Credentials(user);
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            Check(credentials);
            lock (_orders) ((EditSession)session).Changes.ForEach(change => change());
        }

        /// <summary>Closes the order when its payments cover its sum.</summary>
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            Check(credentials);
            lock (_orders)
            {
                var o = Find(order.Id) ?? throw new InvalidOperationException($"Order {order.Id} not found");
                var paid = o.Payments.Sum(p => p.Sum);
                if (paid < o.ResultSum)
                    throw new InvalidOperationException($"Order {o.Number} payments {paid} do not cover its sum {o.ResultSum}");
                o.Status = OrderStatus.Closed;
            }
        }

        public void AddErrorMessage(string message, string source) => Message(Errors, "ERROR MESSAGE", message, source);
        public void AddWarningMessage(string message, string source) => Message(Warnings, "WARNING MESSAGE", message, source);
        public void AddNotificationMessage(string message, string source) => Message(NotificationMessages, "NOTIFICATION", message, source);

        private void Message(ConcurrentQueue<string> queue, string kind, string message, string source)
        {
            queue.Enqueue(message);
            Log.Write(kind, $"[{source}] {message}");
        }

        public IPrinterRef GetReportPrinter() => ReportPrinter;

        public void Print(IPrinterRef printer, XElement document) => ((Printer)printer).Print(document);

        public ITerminal GetHostTerminal() => HostTerminal;
        public IReadOnlyList<ITerminal> GetTerminals() => Terminals.ToList<ITerminal>();
        public ITerminalSettings GetHostTerminalSettings() => HostTerminal;
        public IRestaurant GetHostRestaurant() => Restaurant;
        public ITerminalsGroup GetHostTerminalsGroup() => Restaurant;

        public IDisposable RegisterExternalOperation<TIn, TOut>(string serviceName, string operationName, Func<(TIn Argument, ITerminal Caller), TOut> handler)
        {
            var key = serviceName + "/" + operationName;
            lock (_externalOperations) _externalOperations[key] = handler;
            return Disposable.Create(() => { lock (_externalOperations) _externalOperations.Remove(key); });
        }

        /// <summary>Every terminal here is served by this one host, so the call runs the operation registered here.</summary>
        public TOut CallExternalOperation<TIn, TOut>(int licenseModuleId, string serviceName, string operationName, TIn argument, ITerminal terminal, ICredentials credentials, TimeSpan? timeout)
        {
            Delegate handler;
            lock (_externalOperations)
                if (!_externalOperations.TryGetValue(serviceName + "/" + operationName, out handler))
                    throw new InvalidOperationException($"External operation {serviceName}.{operationName} is not registered");
            return ((Func<(TIn, ITerminal), TOut>)handler)((argument, HostTerminal));
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => Keep(PaymentSystems, paymentProcessor);

        public void TryExecuteUiOperation(Action<IViewManager> operation) => operation(ViewManager);

        public void TryEditCurrentOrder(Action<(IOrder Order, IOperationService Operations)> operation)
        {
            if (EditedOrderId == null)
                throw new NotSupportedException("Current screen doesn't support this operation");
            operation((GetOrderById(EditedOrderId.Value), this));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback, string iconGeometry)
            => Keep(Buttons, ("OrderEdit", caption, (Delegate)callback));

        public (Guid, IDisposable) AddButtonToDeliveryOrderEditScreen(string caption, bool isChecked, bool isEnabled, Action<(IDeliveryOrder Order, IOperationService OperationService, IViewManager ViewManager, (Guid PointId, string PointName, bool IsInVirtualKeyboardZone, string Anchor) Point)> callback, string iconGeometry)
            => (Guid.NewGuid(), Keep(Buttons, ("DeliveryOrderEdit", caption, (Delegate)callback)));

        public (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager, (Guid PointId, string PointName, bool IsInVirtualKeyboardZone, string Anchor) Point)> callback, string iconGeometry)
            => (Guid.NewGuid(), Keep(Buttons, ("Payment", caption, (Delegate)callback)));

        private sealed class EditSession : IEditSession
        {
            private readonly FrontHost _host;
            internal readonly List<Action> Changes = new List<Action>();

            public EditSession(FrontHost host) { _host = host; }

            private Order Get(IOrder order)
            {
                var o = _host.Find(order.Id) ?? throw new InvalidOperationException($"Order {order.Id} not found");
                return o.Locked ? throw new EntityAlreadyInUseException() : o;
            }

            private static PaymentItem Payment(Order order, Guid paymentId)
                => order.Payments.FirstOrDefault(p => p.Id == paymentId) ?? throw new InvalidOperationException($"Payment {paymentId} not found in order {order.Number}");

            private IPaymentItemStub Add(IOrder order, PaymentItem item)
            {
                var o = Get(order);
                Changes.Add(() => o.Payments.Add(item));
                return item;
            }

            private void Remove(IPaymentItem paymentItem, IOrder order)
            {
                var o = Get(order);
                Changes.Add(() => o.Payments.Remove(Payment(o, paymentItem.Id)));
            }

            public IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order)
                => Add(order, new PaymentItem { Type = paymentType, Sum = sum });

            public IPaymentItemStub AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order)
                => Add(order, new PaymentItem { Type = paymentType, Sum = sum, IsPreliminary = true });

            public IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object chequeAdditionalInfo, IPaymentType paymentType, IOrder order, Guid? paymentItemId)
                => Add(order, new PaymentItem { Id = paymentItemId ?? Guid.NewGuid(), Type = paymentType, Sum = sum, IsExternal = true, IsProcessedExternally = isProcessed });

            public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order)
            {
                var o = Get(order);
                Changes.Add(() => Payment(o, paymentItem.Id).Sum = sum);
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => Remove(paymentItem, order);
            public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order) => Remove(paymentItem, order);
            public void DeletePreliminaryPaymentItem(IPaymentItem paymentItem, IDeliveryOrder order) => Remove(paymentItem, order);

            /// <summary>
            /// On submit the host refuses public data changes of a closed order and any data change
            /// of a deleted one.
            /// </summary>
            private void ChangeExternalData(IOrder order, Func<Order, bool> isPublic, Action<Order> change)
            {
                var o = Get(order);
                Changes.Add(() =>
                {
                    if (o.Status == OrderStatus.Deleted)
                        throw new InvalidOperationException("Cannot change external data of deleted order");
                    if (o.Status == OrderStatus.Closed && isPublic(o))
                        throw new InvalidOperationException("Cannot update public external data for closed order");
                    change(o);
                });
            }

            public void AddOrderExternalData(string key, ExternalDataItem data, IOrder order)
                => ChangeExternalData(order, o => data.IsPublic, o => o.ExternalData[key] = data);

            public void DeleteOrderExternalData(string key, IOrder order)
                => ChangeExternalData(order, o => o.ExternalData.TryGetValue(key, out var data) && data.IsPublic, o => o.ExternalData.Remove(key));

            public void ChangeReserveGuestsCount(int guestsCount, IReserve reserve)
            {
                var r = _host.Reserves.First(x => x.Id == reserve.Id);
                Changes.Add(() => r.GuestsCount = guestsCount);
            }

            public void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrder order)
            {
                var o = Get(order);
                Changes.Add(() => o.EstimatedGuestsCount = guestsCount);
            }

            public void SetDeliveryDelivered(IDeliveryOrder order)
            {
                var d = (DeliveryOrder)Get(order);
                Changes.Add(() =>
                {
                    if (d.DeliveryStatus != DeliveryStatus.OnWay)
                        throw new InvalidOperationException("Can deliver only if delivery is OnWay");
                    d.DeliveryStatus = DeliveryStatus.Delivered;
                });
            }

            public void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder order)
            {
                var d = (DeliveryOrder)Get(order);
                Changes.Add(() => d.ActualDeliverTime = actualDeliverTime);
            }
        }
    }

    /// <summary>The log goes to the console; the lines are kept too.</summary>
    public sealed class ConsoleLog : ILog
    {
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        internal void Write(string level, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";
            Lines.Enqueue(line);
            Console.WriteLine(line);
        }

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
    }

    /// <summary>Streams the host side raises; the plug-in subscribes to them.</summary>
    public sealed class HostNotifications : INotificationService
    {
        public BillChequePrintingStream BillChequePrinting { get; } = new BillChequePrintingStream();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionOpening => CafeSessionOpening;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionClosing => CafeSessionClosing;
    }

    /// <summary>
    /// Answers popups from the answers its caller queued (bool for OK/Cancel, bool? for
    /// Yes/No/Cancel, int for a chooser) and records every popup it showed.
    /// </summary>
    public sealed class ViewManager : IViewManager
    {
        public ConcurrentQueue<object> Answers { get; } = new ConcurrentQueue<object>();
        public ConcurrentQueue<string> Shown { get; } = new ConcurrentQueue<string>();

        private T Answer<T>(string popup)
        {
            Shown.Enqueue(popup);
            if (!Answers.TryDequeue(out var answer))
                throw new InvalidOperationException("No answer queued for the popup: " + popup);
            return (T)answer;
        }

        public void ShowOkPopup(string title, string message, string okButtonText = "OK") => Shown.Enqueue($"{title}: {message}");
        public bool ShowOkCancelPopup(string title, string message, string buttonOkText = "OK", string buttonCancelText = "Отмена") => Answer<bool>($"{title}: {message}");
        public bool? ShowYesNoCancelPopup(string title, string message) => Answer<bool?>($"{title}: {message}");
        public void ShowErrorPopup(string message) => Shown.Enqueue("Ошибка: " + message);
        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth) => Answer<int>($"{title}: {string.Join(" | ", items)}");
        public void ChangeProgressBarMessage(string message) => Shown.Enqueue("Progress: " + message);
        public void NavigateToOrderAfterOperation(IOrder order) => Shown.Enqueue("Navigate: " + order.Id);
    }
}
