// Stand-in for the Front host's plug-in API: the entry points the plug-in reaches through
// PluginContext. The host stand-in (stubs/FrontHost) sets them before it creates the plug-in.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        void AddButtonToPluginsMenu(string caption, Action<IViewManager> onClick);
        ICredentials AuthenticateByPin(string pin);
        ITerminal GetHostTerminal();

        IOrder GetOrderById(Guid orderId);
        /// <summary>Returns null when there is no such order.</summary>
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool tableOrdersOnly = false);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted = false);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IDonationType> GetDonationTypesCompatibleWith(IOrder order);

        void AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, object additionalData = null, bool isProcessedExternally = false, decimal sum = 0m);

        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);

        /// <summary>Returns null when no receipt printer is set up (or, with fail set, throws).</summary>
        IReceiptPrinter TryGetReceiptChequePrinter(bool fail);
        void Print(IReceiptPrinter printer, XElement document);

        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
    }

    /// <summary>Changes gathered here take effect together on IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        void AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, bool isPreliminary);
        void ChangePaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrder order);
        void PayOrder(IOrder order);
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime actualDeliverTime, IDeliveryOrder order);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Extensions
{
    using System;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;

    /// <summary>One-change edit sessions, submitted at once.</summary>
    public static class OperationServiceExtensions
    {
        public static void AddPaymentItem(this IOperationService operations, decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
            => Submit(operations, credentials, s => s.AddPaymentItem(sum, additionalData, paymentType, order, false));

        public static void AddPreliminaryPaymentItem(this IOperationService operations, decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials)
            => Submit(operations, credentials, s => s.AddPaymentItem(sum, additionalData, paymentType, order, true));

        public static void ChangePaymentItemSum(this IOperationService operations, decimal sum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            => Submit(operations, credentials, s => s.ChangePaymentItemSum(sum, paymentItem, order));

        public static void PayOrder(this IOperationService operations, ICredentials credentials, IOrder order)
            => Submit(operations, credentials, s => s.PayOrder(order));

        private static void Submit(IOperationService operations, ICredentials credentials, Action<IEditSession> change)
        {
            var session = operations.CreateEditSession();
            change(session);
            operations.SubmitChanges(credentials, session);
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    using System;

    /// <summary>Tells the host that a payment action failed; the host undoes the payment.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    using System;

    /// <summary>Marks the plug-in's licence module. The stand-in only carries the number.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    using System;

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = 1,
        WithMembers = 2
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
        /// <summary>
        /// The flags argument is thrown away in this stub. The JetBrains attribute of the same name
        /// keeps it in a TargetFlags property.
        /// </summary>
        public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags)
        {
        }
    }
}
