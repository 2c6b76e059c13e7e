// Stand-in for the POS host: the data types the PayKeeperSbp plug-in reads, each interface with a
// plain in-memory class that the stand-in host (FrontHost) keeps and changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Data.Brd
{
    public enum DeliveryStatus
    {
        New,
        Waiting,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Created,
        Changed,
        Removed
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity) { EventType = eventType; Entity = entity; }
        public EntityEventType EventType { get; }
        public T Entity { get; }
    }

    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic) { Value = value; IsPublic = isPublic; }
        public string Value { get; }
        public bool IsPublic { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }

    public sealed class User : IUser
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    /// <summary>Issued by AuthenticateByPin for a user the host knows.</summary>
    public sealed class Credentials : ICredentials
    {
        internal Credentials(User user) { User = user; }
        public User User { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryCar
    }

    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IRestaurant
    {
        string CompanyName { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPointOfSale
    {
    }

    public sealed class Terminal : ITerminal, ITerminalSettings
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsMainTerminal { get; set; }
    }

    public sealed class Restaurant : IRestaurant, ITerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CompanyName { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentStatus
    {
        New,
        Processed,
        Deleted
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsExternal { get; }
        bool IsPreliminary { get; }
        bool IsPrepay { get; }
        bool IsProcessedExternally { get; }
        bool IsFiscalizedExternally { get; }
    }

    public interface IPaymentDataContext
    {
        void SetRollbackData(object rollbackData);
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>The payment system that serves the type, e.g. "PayKeeperSbp"; empty for cash and the like.</summary>
        public string PaymentSystemKey { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public sealed class PaymentItem : IPaymentItem, IPaymentItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsExternal { get; set; }
        public bool IsPreliminary { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsFiscalizedExternally { get; set; }
    }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public object RollbackData { get; private set; }
        public void SetRollbackData(object rollbackData) => RollbackData = rollbackData;
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum ProductType
    {
        Dish,
        Goods,
        Modifier,
        Service
    }

    public interface IProduct
    {
        string Name { get; }
        ProductType Type { get; }
    }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderProductItem : IOrderItem, IOrderModifierItem
    {
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IGuest
    {
    }

    public interface IContact
    {
        string Value { get; }
    }

    public interface IClient
    {
        string Name { get; }
        string Surname { get; }
        IReadOnlyList<IContact> Emails { get; }
        IReadOnlyList<IContact> Phones { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        long Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        decimal ResultSum { get; }
        bool IsBanquetOrder { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IGuest> Guests { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
        DeliveryStatus DeliveryStatus { get; }
        IClient Client { get; }
        string Email { get; }
        string Phone { get; }
    }

    public interface IReserve
    {
        Guid Id { get; }
        IOrder Order { get; }
        IClient Client { get; }
        int GuestsCount { get; }
    }

    public sealed class Product : IProduct
    {
        public string Name { get; set; }
        public ProductType Type { get; set; }
    }

    public sealed class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public class ModifierItem : IOrderModifierItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
    }

    public sealed class ProductItem : ModifierItem, IOrderProductItem
    {
        public bool Deleted { get; set; }
        public List<ModifierItem> AssignedModifiers { get; } = new List<ModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    public sealed class CompoundComponent : IOrderCompoundItemComponent
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public sealed class CompoundItem : IOrderCompoundItem
    {
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public List<ModifierItem> CommonModifiers { get; } = new List<ModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }

    public sealed class Guest : IGuest
    {
    }

    public sealed class Contact : IContact
    {
        public string Value { get; set; }
    }

    public sealed class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Surname { get; set; }
        public List<Contact> Emails { get; } = new List<Contact>();
        public List<Contact> Phones { get; } = new List<Contact>();
        IReadOnlyList<IContact> IClient.Emails => Emails;
        IReadOnlyList<IContact> IClient.Phones => Phones;
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public long Number { get; set; }
        public OrderStatus Status { get; set; }
        public IOrderType OrderType { get; set; }
        public decimal ResultSum { get; set; }
        public bool IsBanquetOrder { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public List<IOrderItem> Items { get; } = new List<IOrderItem>();
        public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
        public List<Guest> Guests { get; } = new List<Guest>();
        public List<Guid> CustomerIds { get; } = new List<Guid>();
        /// <summary>Held by another terminal's edit session: the host refuses changes to it.</summary>
        public bool Locked { get; set; }
        /// <summary>External data by key, as the host keeps it with the order.</summary>
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        IReadOnlyList<IGuest> IOrder.Guests => Guests;
        IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds;
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; set; } = Guid.NewGuid();
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public Client Client { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        IClient IDeliveryOrder.Client => Client;
    }

    public sealed class Reserve : IReserve
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IOrder Order { get; set; }
        public IClient Client { get; set; }
        public int GuestsCount { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
    }

    public sealed class OrderPayScreen : IOrderPayScreen
    {
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public sealed class ChequeExtensions
    {
        public XElement BeforeHeader { get; set; }
        public XElement AfterHeader { get; set; }
        public XElement BeforeFooter { get; set; }
        public XElement AfterFooter { get; set; }
    }

    public sealed class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public interface IPrinterRef
    {
    }

    /// <summary>A printer that records what it prints.</summary>
    public sealed class Printer : IPrinterRef, IReceiptPrinter
    {
        public ConcurrentQueue<XElement> Printed { get; } = new ConcurrentQueue<XElement>();
        public void Print(ReceiptSlip slip) => Print(slip.Doc);
        public void Print(XElement document) => Printed.Enqueue(document);
    }
}
