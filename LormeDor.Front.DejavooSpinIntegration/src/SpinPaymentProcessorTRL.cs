/*
 * Voids card payments made through the Dejavoo Spin terminal when the POS returns a payment of
 * this type; no charge is sent to the terminal from this class, since Pay and PaySilently are
 * empty. ReturnPayment finds the order and its payment of the given type, then blocks on
 * ExecuteVoidTransactionAsync. That method reads the order's stored record from
 * PaidTRLTransactionCache, sends a void to the terminal, and removes the record once the terminal
 * reports success. The single shared instance comes from GetInstance, and each call overwrites the
 * request and response fields, so they describe only the latest operation.
 */
namespace LormeDor.Front.DejavooSpinIntegration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.UI;
    using Cache;
    using Exceptions;
    using SpinApi;
    using SpinApi.Models;
    using SpinApi.Models.RequestTransactions;
    using TRL.DTOs;

    public class SpinPaymentProcessorTRL : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Created lazily by GetInstance and reused by every later call.
        /// </summary>
        private static SpinPaymentProcessorTRL paymentProcessor;
        private Transaction requestTransaction;
        private ResponseTransaction responseTransaction;
        private readonly PaidTRLTransactionCache paidTransCache;
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();

        /// <summary>
        /// Private, so instances come only from GetInstance; constructing the instance also calls
        /// DeleteOldFiles on the shared cache.
        /// </summary>
        private SpinPaymentProcessorTRL()
        {
            paidTransCache = PaidTRLTransactionCache.GetInstance();
            paidTransCache.DeleteOldFiles();
        }

        /// <summary>
        /// Differs from the tips processor's key, "Dejavoo Spin Tips", so the two processors are
        /// told apart.
        /// </summary>
        public string PaymentSystemKey
        {
            get
            {
                return "Dejavoo SpinTRL";
            }
        }

        public string PaymentSystemName
        {
            get
            {
                return "Dejavoo SpinTRL API";
            }
        }

        public static SpinPaymentProcessorTRL GetInstance()
        {
            return paymentProcessor ?? (paymentProcessor = new SpinPaymentProcessorTRL());
        }

        /// <summary>
        /// Always true, yet PaySilently below is empty, so a silent payment sends nothing to the
        /// terminal.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            requestTransaction = new Transaction();
            PluginContext.Log.Info("Returning Payment");

            try
            {
                // Without the order there is no payment list to take the void amount from, so the
                // return is refused and the handler below reports it.
                if (!RestoHelpers.TryGetOrderById(orderId, out IOrder order))
                {
                    string message = "Order is null. Unable to return payment";
                    PluginContext.Log.Warn(message);
                    throw new Exception(message);
                }

                // The void amount is the Sum of the first payment on the order whose type is
                // paymentTypeId, not the sum argument. First throws when no such payment exists,
                // and that exception reaches the catch below. Wait blocks the calling thread until
                // the terminal answers and wraps any failure in an AggregateException.
                Task.Run(async () =>
                    await ExecuteVoidTransactionAsync(order.Id, order
                        .Payments
                        .First(f => f.Type.Id.Equals(paymentTypeId))
                        .Sum)
                ).Wait();

                PluginContext.Log.Info("Payment returned successfuly");
            }
            catch (Exception ex)
            {
                // Every failure is logged, and the handler rethrows it as a failed payment action, so
                // the return does not complete.
                ExceptionHandler.Handle(ex, viewManager);
            }

            PluginContext.Log.Info("----------------------------------------");
        }

        /// <summary>
        /// Only resets the request and response for the coming operation; nothing is asked of the
        /// cashier.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            requestTransaction = new Transaction();
            responseTransaction = new ResponseTransaction();
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// A return needs an order id, because the void looks up the stored record by order, so
        /// returns without an order are rejected.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        #region Overrides


        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so the remoting lease never
        /// expires while the POS still holds the object.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion //Overrides

        #region Transaction
        /// <summary>
        /// aprovedSum, when given, replaces the computed amount; ReturnPayment never passes it.
        /// </summary>
        private async Task ExecuteVoidTransactionAsync(Guid orderId, decimal paymentSum, decimal? aprovedSum = null)
        {
            // The record is looked up by order id. Its AuthKey serves both as the marker checked
            // below and as the key sent in the void.
            PaidTRLTransaction tran = Task.Run(() => paidTransCache.GetTransactionAsync(orderId)).Result;
            string requestType = tran.AuthKey;

            // A record marked with the TransactionData request type counts as already returned:
            // nothing is sent to the terminal and the record stays in the cache.
            if (requestType == TRLrequestType.TransactionData.ToString())
            {
                PluginContext.Log.Info($"Transaction({TRLrequestType.TransactionData}) returned successfuly");
                return;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);

            var donationSum = OrderHelper
                .GetDonations(orderId)
                .Sum(d => d.Sum);

            // Donations on the order are voided together with the payment; for example, a payment
            // of 20.00 plus donations of 1.00 and 0.50 gives 21.50.
            var voidAmount = paymentSum + donationSum;

            // Math.Round on a decimal rounds half to even by default, so 10.125 becomes 10.12 and
            // 10.135 becomes 10.14.
            var voidTransaction = new VoidTransaction(tran.TerminalId,
                    tran.AuthKey,
                    Math.Round(aprovedSum ?? voidAmount, 2),
                    order.Number,
                    tran.TransactionId);

            PluginContext.Log.Info($"Void payment: order '{order.Number}' id '{order.Id}'");

            var response = await SpinClient.ExecuteTransactionAsync(tran.TerminalId, voidTransaction);
            // Deserialized before the checks, so the field holds the terminal's reply even when a
            // check throws.
            responseTransaction = XmlSerializeHelper.DerializeResponseTransaction(response);
            SpinClient.CheckIsResponseContainsError(response, true);
            TransactionDataHelper.CheckIfTransactionSucceeded(responseTransaction);

            // Reached only when both checks pass, so a failed void keeps the record for another
            // return attempt.
            await paidTransCache.RemoveTransactionAsync(responseTransaction, orderId);
            PluginContext.Log.Info("Transaction voided successfuly");
        }
        #endregion //Transaction

        #region Dispose
        public void Dispose()
        {
            subscriptions.ForEach(s => { s.Dispose(); });
        }
        #endregion //Dispose
    }
}
