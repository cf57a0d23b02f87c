/*
 * Adds tips to card payments already taken on the Dejavoo Spin terminal, and does so in response
 * to order changes rather than inside the payment call. For each new order, Pay subscribes an
 * OrderChangesObserver to the POS order-change notifications, and the observer's TipsSumChanged
 * event calls ExecuteTipPayment. That method reads the stored payment record from
 * PaidTransactionCache and builds a TipAdjustTransaction from it and the SpinClient settings. It
 * sends the request through ExecuteTipAdjustTransactionAsync, retrying while the record is missing
 * or its file is in use. The request and response fields are shared by all these calls, so they
 * hold only the latest operation's data.
 */
namespace LormeDor.Front.DejavooSpinIntegration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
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

    public class SpinPaymentProcessorTips : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Single shared instance, created on the first GetInstance call.
        /// </summary>
        private static SpinPaymentProcessorTips paymentProcessor;
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();

        private readonly SpinClient spinClient;
        private readonly PaidTransactionCache paidTransCache;
        /// <summary>
        /// Holds only the observer created by the latest Pay; earlier observers stay reachable
        /// through their subscriptions and handlers.
        /// </summary>
        private OrderChangesObserver orderChangesObserver;
        /// <summary>
        /// Ids of orders already subscribed to; Pay relies on HashSet.Add returning false to skip
        /// an order it has seen.
        /// </summary>
        private readonly HashSet<Guid> observedOrders = new HashSet<Guid>();

        private SpinPaymentProcessorTips()
        {
            spinClient = SpinClient.GetInstance();
            paidTransCache = PaidTransactionCache.GetInstance();
        }
        public string PaymentSystemKey
        {
            get
            {
                return "Dejavoo Spin Tips";
            }
        }

        public string PaymentSystemName
        {
            get
            {
                return "Dejavoo Spin API Tips";
            }
        }

        public static SpinPaymentProcessorTips GetInstance()
        {
            return paymentProcessor ?? (paymentProcessor = new SpinPaymentProcessorTips());
        }
        private Transaction requestTransaction;
        private ResponseTransaction responseTransaction;
        /// <summary>
        /// Returns false, and PaySilently below throws NotSupportedException; the order
        /// subscription is made only in Pay.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            requestTransaction = new Transaction();
            responseTransaction = new ResponseTransaction();
        }
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            requestTransaction = new Transaction();
            responseTransaction = new ResponseTransaction();

            // Pay takes no card payment itself; it only starts watching the order so that a later
            // change in the tips sum triggers the tip adjustment. An order already watched keeps its
            // one observer, so a tips change is adjusted once.
            if (!observedOrders.Add(order.Id))
                return;
            PluginContext.Log.Info($"Subscribe to order '{order.Number}' changes");
            orderChangesObserver = new OrderChangesObserver(order.Id);
            // The subscription is kept so Dispose can end it; each watched order adds one more
            // subscription and one more handler.
            subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(orderChangesObserver));
            // The handler receives the order id and new tips amount reported by the observer and
            // runs ExecuteTipPayment with them.
            orderChangesObserver.TipsSumChanged += ExecuteTipPayment;
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Only resets the request and response; no tip is reversed on the terminal.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            requestTransaction = new Transaction();
            responseTransaction = new ResponseTransaction();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        #region Overrides
        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so the remoting lease never
        /// expires while it is in use.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion //Overrides

        #region Dispose
        /// <summary>
        /// Ends every order subscription made by Pay. observedOrders is not cleared, so this
        /// instance will not subscribe to those orders again.
        /// </summary>
        public void Dispose()
        {
            subscriptions.ForEach(s => { s.Dispose(); });
        }
        #endregion //Dispose

        /// <summary>
        /// Retries once a second, up to transactionStatusAttemptsNumber attempts, until the stored
        /// payment record for the order exists and the tip is sent; any other error, or the last
        /// attempt, stops the loop and is reported.
        /// </summary>
        private void ExecuteTipPayment(Guid orderId, decimal tipsAmount)
        {
            requestTransaction = new Transaction();
            responseTransaction = new ResponseTransaction();
            // The limit is parsed before the try, so a missing or non-numeric
            // transactionStatusAttemptsNumber setting throws out of this handler instead of being
            // printed and reported.
            int attempts = 0,
                attemptsLimit = int.Parse(ConfigurationManager.AppSettings["transactionStatusAttemptsNumber"]);
            try
            {
                while (true)
                {
                    try
                    {
                        PluginContext.Log.Info("Start adding tips to closed order");

                        IOrder order = PluginContext.Operations.GetOrderById(orderId);

                        // GetAwaiter().GetResult() rethrows the cache's own exception, not an
                        // AggregateException, so its message can be matched in the catch below.
                        PaidTransaction tran = paidTransCache.GetTransactionAsync(order.Id).GetAwaiter().GetResult();
                        // A null record becomes the exact message the retry check compares
                        // against; the two strings have to stay identical for the retry to happen.
                        if (tran == null)
                        {
                            throw new Exception("Transaction not found.");
                        }

                        // The terminal id and authorization key come from the shared client. The
                        // transaction id, original amount, order number and card digits come from
                        // the stored record. int.Parse throws FormatException for a non-numeric
                        // order number, and that error is not retried.
                        requestTransaction = new TipAdjustTransaction(
                            spinClient.TerminalId,
                            spinClient.AuthorizationKey,
                            tran.TransactionId,
                            tran.Amount,
                            tipsAmount,
                            int.Parse(tran.OrderNumber),
                            tran.LastFourPanDigits
                            );

                        // ExecuteTipAdjustTransactionAsync reads requestTransaction, so the field
                        // has to be set before this call. Wait blocks until the terminal answers
                        // and wraps any failure in an AggregateException.
                        Task.Run(() => ExecuteTipAdjustTransactionAsync(order)).Wait();

                        PluginContext.Log.Info("Tip added");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Only the missing-record and file-in-use messages are retried, and
                        // ++attempts is evaluated only for them. With a limit of 3, the first two
                        // such failures bring attempts to 1 and 2 and loop again. The third brings
                        // it to 3 and is rethrown, giving three tries in all.
                        if ((ex.Message != "Transaction not found."
                             && !ex.Message.Contains("process cannot access the file"))
                            || ++attempts >= attemptsLimit)
                        {
                            throw ex;
                        }
                    }

                    // Reached only after a retryable failure, since a sent tip breaks out of the
                    // loop first.
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // The request and response were reset at the start, so a failure before a tip
                // request was sent prints them empty.
                PrintHelpers.PrintExceptionCheque(requestTransaction, responseTransaction);
                PluginContext.Log.Error("Error raised while adding tip to closed order");
                ExceptionHandler.HandleTipToClosedOrder(ex);
            }

            PluginContext.Log.Info("----------------------------------------");
        }

        /// <summary>
        /// Sends the requestTransaction already built by ExecuteTipPayment through the shared
        /// client, and throws if the reply carries an error or an unsuccessful result.
        /// </summary>
        private async Task ExecuteTipAdjustTransactionAsync(IOrder order)
        {
            PluginContext.Log.Info($"Add tips to order '{order.Number}' id '{order.Id}'");

            string response = await spinClient.ExecuteTransactionAsync(requestTransaction);
            // Deserialized before the checks, so the exception cheque printed by ExecuteTipPayment
            // shows the terminal's reply when a check fails.
            responseTransaction = XmlSerializeHelper.DerializeResponseTransaction(response);
            spinClient.CheckIsResponseContainsError(response);
            TransactionDataHelper.CheckIfTransactionSucceeded(responseTransaction);

            PluginContext.Log.Info("Payment executed successfuly");
        }
    }
}
