// Stand-in for the Front host's plug-in API: the host data the plug-in reads (orders, payments,
// donations, users, terminals, devices, printing). The host stand-in implements the interfaces.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum DeliveryStatus
    {
        NEW,
        SENT,
        DELIVERED
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Brd;
    using Resto.Front.Api.Data.Payments;

    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IOrderType
    {
        string Name { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IPaymentItem> Donations { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DateTime ExpectedDeliverTime { get; }
        DeliveryStatus DeliveryStatus { get; }
    }

    public interface IProduct
    {
        string Name { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        decimal Amount { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        decimal ResultSum { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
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
    }

    public interface IDonationType
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IPaymentType> PaymentTypes { get; }
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface ITerminal
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    using Resto.Front.Api.Data.Print;

    public class PostResult
    {
    }

    public class BeforeDoCheckActionResult
    {
        public List<Document> BeforeCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public abstract class ChequeTask
    {
    }

    public class BillTask : ChequeTask
    {
        public Guid OrderId { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IReceiptPrinter
    {
    }

    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        bool ShowOkCancelPopup(string title, string message);
        void ShowClosePopup(string title, string message);
        /// <summary>true: retry, false: ignore, null: cancel.</summary>
        bool? ShowRetryIgnoreCancelPopup(string title, string message);
    }
}

namespace Resto.Front.Api.Devices
{
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.UI;

    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
    }
}
