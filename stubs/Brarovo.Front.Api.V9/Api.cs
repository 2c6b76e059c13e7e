// Stand-in for the POS host (the restaurant front program that loads plug-ins): its plug-in API,
// cut down to the types and members the PayKeeperSbp plug-in calls. FrontHost.cs does the work.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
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
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
        internal static FrontHost Host { get; set; }

        public static void Shutdown(string reason = null) => Host.ShutdownReasons.Add(reason ?? string.Empty);
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        BillChequePrintingStream BillChequePrinting { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    /// <summary>
    /// Bill-cheque printing asks every subscriber for markup to add to the cheque.
    /// </summary>
    public sealed class BillChequePrintingStream
    {
        private readonly List<Func<Guid, ChequeExtensions>> _handlers = new List<Func<Guid, ChequeExtensions>>();

        public IDisposable Subscribe(Func<Guid, ChequeExtensions> handler)
        {
            lock (_handlers) _handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        /// <summary>Host side: the cheque of the order is being printed.</summary>
        public List<ChequeExtensions> Raise(Guid orderId)
        {
            List<Func<Guid, ChequeExtensions>> handlers;
            lock (_handlers) handlers = new List<Func<Guid, ChequeExtensions>>(_handlers);
            return handlers.ConvertAll(h => h(orderId));
        }
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool withCourierData = false, bool withCookingDetails = false);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IReadOnlyList<IReserve> GetReserves();
        IClient GetClientById(Guid clientId);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
        IPrinterRef GetReportPrinter();
        void Print(IPrinterRef printer, XElement document);
        ITerminal GetHostTerminal();
        IReadOnlyList<ITerminal> GetTerminals();
        ITerminalSettings GetHostTerminalSettings();
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        IDisposable RegisterExternalOperation<TIn, TOut>(string serviceName, string operationName, Func<(TIn Argument, ITerminal Caller), TOut> handler);
        TOut CallExternalOperation<TIn, TOut>(int licenseModuleId, string serviceName, string operationName, TIn argument, ITerminal terminal, ICredentials credentials, TimeSpan? timeout);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        void TryExecuteUiOperation(Action<IViewManager> operation);
        void TryEditCurrentOrder(Action<(IOrder Order, IOperationService Operations)> operation);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback, string iconGeometry);
        (Guid, IDisposable) AddButtonToDeliveryOrderEditScreen(string caption, bool isChecked, bool isEnabled, Action<(IDeliveryOrder Order, IOperationService OperationService, IViewManager ViewManager, (Guid PointId, string PointName, bool IsInVirtualKeyboardZone, string Anchor) Point)> callback, string iconGeometry);
        (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager, (Guid PointId, string PointName, bool IsInVirtualKeyboardZone, string Anchor) Point)> callback, string iconGeometry);
    }
}

namespace Brarovo.Front.Api.Editors
{
    /// <summary>
    /// Collects changes; nothing reaches the orders until IOperationService.SubmitChanges.
    /// </summary>
    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order);
        IPaymentItemStub AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order);
        IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object chequeAdditionalInfo, IPaymentType paymentType, IOrder order, Guid? paymentItemId);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order);
        void DeletePreliminaryPaymentItem(IPaymentItem paymentItem, IDeliveryOrder order);
        void AddOrderExternalData(string key, ExternalDataItem data, IOrder order);
        void DeleteOrderExternalData(string key, IOrder order);
        void ChangeReserveGuestsCount(int guestsCount, IReserve reserve);
        void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrder order);
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder order);
    }
}

namespace Brarovo.Front.Api.Editors.Stubs
{
    /// <summary>A payment item added in an edit session.</summary>
    public interface IPaymentItemStub
    {
        Guid Id { get; }
    }
}

namespace Brarovo.Front.Api.Extensions
{
    /// <summary>
    /// One-step changes under the given credentials: each opens an edit session, makes the change
    /// and submits it.
    /// </summary>
    public static class OperationServiceExtensions
    {
        private static void Submit(IOperationService os, ICredentials credentials, Action<IEditSession> change)
        {
            var session = os.CreateEditSession();
            change(session);
            os.SubmitChanges(session, credentials);
        }

        public static void AddPaymentItem(this IOperationService os, decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
            => Submit(os, credentials, s => s.AddPaymentItem(sum, additionalData, paymentType, order));

        public static void AddPreliminaryPaymentItem(this IOperationService os, decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials, string comment = null)
            => Submit(os, credentials, s => s.AddPreliminaryPaymentItem(sum, additionalData, paymentType, order));

        public static void ChangePaymentItemSum(this IOperationService os, decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            => Submit(os, credentials, s => s.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order));

        public static void DeletePaymentItem(this IOperationService os, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            => Submit(os, credentials, s => s.DeletePaymentItem(paymentItem, order));

        public static void DeleteExternalPaymentItem(this IOperationService os, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            => Submit(os, credentials, s => s.DeleteExternalPaymentItem(paymentItem, order));

        public static void DeletePreliminaryPaymentItem(this IOperationService os, IPaymentItem paymentItem, IDeliveryOrder order, ICredentials credentials)
            => Submit(os, credentials, s => s.DeletePreliminaryPaymentItem(paymentItem, order));

        public static void AddOrderExternalData(this IOperationService os, string key, ExternalDataItem data, IOrder order, ICredentials credentials)
            => Submit(os, credentials, s => s.AddOrderExternalData(key, data, order));

        public static void DeleteOrderExternalData(this IOperationService os, string key, IOrder order, ICredentials credentials)
            => Submit(os, credentials, s => s.DeleteOrderExternalData(key, order));
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = false) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException() : base("One or more objects used in edit session are already in use") { }
    }

    public class EntityModifiedException : Exception
    {
    }
}

namespace Brarovo.Front.Api.UI
{
    public enum ButtonWidth
    {
        Small,
        Medium,
        Large
    }

    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, string okButtonText = "OK");
        bool ShowOkCancelPopup(string title, string message, string buttonOkText = "OK", string buttonCancelText = "Отмена");
        bool? ShowYesNoCancelPopup(string title, string message);
        void ShowErrorPopup(string message);
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth);
        void ChangeProgressBarMessage(string message);
        void NavigateToOrderAfterOperation(IOrder order);
    }
}
