/*
 * Payment system for the Dejavoo SPin terminal. Pay sends a sale for the rounded payment sum
 * through SpinClient, parses the XML reply, checks it for errors and success, and records the
 * transaction in PaidTransactionCache under the order id. It then writes cheque info and adds any
 * tip entered on the terminal to the order as a donation. If the sale request fails before
 * approval is known, Pay polls the transaction status until it succeeds, is cancelled or the
 * operator gives up. A partial approval, or a failure after approval, voids the approved amount,
 * and ReturnPayment voids through the cached transaction id. requestTransaction and
 * responseTransaction are shared instance fields that each step overwrites, and because the
 * instance is a singleton every call shares them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using LormeDor.Front.DejavooSpinIntegration.SpinApi;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions;
using LormeDor.Front.DejavooSpinIntegration.Cache;
using LormeDor.Front.DejavooSpinIntegration.Exceptions;

namespace LormeDor.Front.DejavooSpinIntegration
{
  public class SpinPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
  {
    /// <summary>
    /// Singleton instance, created on the first GetInstance call and reused by the plugin and every
    /// later caller.
    /// </summary>
    private static SpinPaymentProcessor paymentProcessor;
    private readonly SpinClient spinClient;
    /// <summary>
    /// Obtained once at construction from the PIN in iikoUserPin and passed to AddDonation whenever
    /// a tip is added.
    /// </summary>
    private readonly ICredentials credentials;
    private readonly string iikoUserPin;
    private Transaction requestTransaction;
    private ResponseTransaction responseTransaction;
    private readonly PaidTransactionCache paidTransCache;
    private readonly List<IDisposable> subscriptions = new List<IDisposable>();

    private SpinPaymentProcessor()
    {
      spinClient = SpinClient.GetInstance();
      paidTransCache = PaidTransactionCache.GetInstance();
      // Old cache files are cleared once, when the singleton is first built.
      paidTransCache.DeleteOldFiles();
      iikoUserPin = ConfigurationManager.AppSettings["iikoUserPin"];
      credentials = PluginContext.Operations.AuthenticateByPin(iikoUserPin);
    }

    public string PaymentSystemKey { get; } = "Dejavoo Spin";
    public string PaymentSystemName { get; } = $"Dejavoo Spin API";
    public static SpinPaymentProcessor GetInstance() => paymentProcessor ?? (paymentProcessor = new SpinPaymentProcessor());

    #region IPaymentProcessor implementation
    /// <summary>
    /// Returning false declines silent payment for every sum and order.
    /// </summary>
    public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => false;
    public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

    /// <summary>
    /// Pay runs on the payment screen and blocks on every terminal call. Its result is either a
    /// completed sale with cheque info and tip, or an error passed to ExceptionHandler, with a void
    /// attempted whenever the terminal had already approved.
    /// </summary>
    public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      requestTransaction = new Transaction();
      responseTransaction = new ResponseTransaction();

      // The order passed in is replaced with a fresh copy so the order number and state are
      // current before the request is built.
      order = PluginContext.Operations.GetOrderById(order.Id);

      PluginContext.Log.Info($"Collect data from payment screen. Order '{order.Number}', id '{order.Id}'");

      // Math.Round on a decimal rounds half to even, so 12.345 becomes 12.34 and 12.355 becomes
      // 12.36.
      var sumFromPayment = Math.Round(paymentItem.Sum, 2);

      requestTransaction = new PaymentTransactionWithoutTip(spinClient.TerminalId, 
                                                     spinClient.AuthorizationKey, 
                                                     sumFromPayment, 
                                                     order.Number);

      // Becomes true once the terminal has confirmed the sale, and from then on any later failure
      // leads to a void.
      var wasExecutedTransaction = false;

      if (!(requestTransaction is PaymentTransactionWithoutTip))
        throw new Exception("The configured transaction is of the wrong type.");

      // Stays 0 until TotalAmt has been read from the terminal reply.
      var aprovedSum = default(decimal);

      try
      {
        wasExecutedTransaction = ExecutePaymentTransaction(order);
        // TotalAmt is the amount the terminal actually approved, which can differ from the
        // requested sum. It is the amount voided if a later step fails.
        aprovedSum = Math.Round(TransactionDataHelper.GetDecimalValueFromExtData(responseTransaction, "TotalAmt"), 2);
        order = PluginContext.Operations.GetOrderById(order.Id);

        // A partial approval is refused. The flag is set and a cancellation is thrown so the catch
        // voids the approved amount.
        if (responseTransaction.Reason == "PARTIAL%20APPROVAL")
        {
          wasExecutedTransaction = true;
          viewManager.ShowOkPopup("Partial Approval", "Aproved payment sum is less than the amount entered for the payment type.\nThe transaction will be canceled. Approval - $" + aprovedSum);
          throw new Exception("Transaction cancelled. Partial approval");
        }

        // Cheque info is written only after the partial approval check has passed, so a refused
        // partial sale never gets it.
        PrintHelpers.FormChequeAdditionalInfo(order.Id, responseTransaction);
        
        PluginContext.Log.Info($"Order paid on terminal");
        AddTipToIikoOrder(order, operationService);
      }
      catch (Exception ex)
      {
        // A cancellation, or a failure after the terminal approved the sale, skips status polling
        // and voids what was approved. Any other failure, such as a timeout, may have left the sale
        // approved on the terminal.
        if (ex.Message.Contains("Transaction cancelled.") || wasExecutedTransaction)
        {
          if (wasExecutedTransaction)
            VoidTransactionWhenError(order, viewManager, sumFromPayment, aprovedSum);

          // The exception cheque prints whatever request and response the fields hold at this
          // point, which can be the void reply when a void was attempted.
          PrintHelpers.PrintExceptionCheque(requestTransaction, responseTransaction);

          ExceptionHandler.Handle(ex, viewManager);
        }
        else
        {
          PluginContext.Log.Warn($"Error: " + ex.Message);

          // The limit comes from transactionStatusAttemptsNumber and must parse as an integer, or
          // int.Parse throws from inside the catch.
          int transactionStatusAttemptsNumber = 0,
              attemptsLimit = int.Parse(ConfigurationManager.AppSettings["transactionStatusAttemptsNumber"]);

          while (true)
          {
            transactionStatusAttemptsNumber++;
            try
            {
              PluginContext.Log.Info($"Trying check transaction status ({transactionStatusAttemptsNumber})...");

              // The status request carries over the terminal id, key and Id of the request that
              // failed. From the second attempt on it copies them from the previous status
              // request, so the same Id is kept.
              requestTransaction = new TransactionStatus(requestTransaction.TerminalId, 
                                                         requestTransaction.AuthorizationKey, 
                                                         requestTransaction.Id);

              wasExecutedTransaction = GetTransactionStatusAndExecutePaymentTransaction(order);

              aprovedSum = Math.Round(TransactionDataHelper.GetDecimalValueFromExtData(responseTransaction, "TotalAmt"), 2);

              order = PluginContext.Operations.GetOrderById(order.Id);

              if (responseTransaction.Reason == "PARTIAL%20APPROVAL")
              {
                wasExecutedTransaction = true;
                viewManager.ShowOkPopup("Partial Approval", "Aproved payment sum is less than the amount entered for the payment type.\nThe transaction will be canceled. Approval - $" + aprovedSum);
                throw new Exception("Transaction cancelled. Partial approval");
              }

              PrintHelpers.FormChequeAdditionalInfo(order.Id, responseTransaction);

              PluginContext.Log.Info($"Order paid on terminal");
              AddTipToIikoOrder(order, operationService);

              // Success ends polling. Any exception without the cancellation text that comes before
              // the terminal confirms the sale falls through and is retried.
              break;
            }
            catch (Exception finalEx)
            {
              PluginContext.Log.Info($"Error: { finalEx.Message }");

              // On a cancellation or after approval the loop stops. Any other error is only
              // logged, and the loop goes on to the limit check and the sleep.
              if (finalEx.Message.Contains("Transaction cancelled.") || wasExecutedTransaction)
              {
                if (wasExecutedTransaction)
                  VoidTransactionWhenError(order, viewManager, sumFromPayment, aprovedSum);

                PrintHelpers.PrintExceptionCheque(requestTransaction, responseTransaction);

                ExceptionHandler.Handle(finalEx, viewManager);
                break;
              }
            }

            // Once the count reaches the limit the operator chooses. OK raises the limit by the
            // configured amount, for example from 3 to 6, and Cancel prints the exception cheque
            // and ends polling.
            if (transactionStatusAttemptsNumber >= attemptsLimit)
              if (viewManager.ShowOkCancelPopup("Retries exceeded", $"The number of attempts to check the status of the transaction has been exceeded.\nContinue trying to get transaction info?"))
              {
                attemptsLimit = attemptsLimit + int.Parse(ConfigurationManager.AppSettings["transactionStatusAttemptsNumber"]);
              }
              else
              {
                PrintHelpers.PrintExceptionCheque(requestTransaction, responseTransaction);

                ExceptionHandler.Handle(new Exception("Transaction cancelled. Retries exceeded to get transaction info"), viewManager);
                break;
              }

            // transactionStatusSleepTime is in seconds, so a value of 5 pauses the UI thread for
            // 5000 ms between attempts.
            Thread.Sleep(int.Parse(ConfigurationManager.AppSettings["transactionStatusSleepTime"]) * 1000);
          }
        }
      }
      PluginContext.Log.Info($"Order paid in iiko");
      PluginContext.Log.Info($"----------------------------------------");
    }

    /// <summary>
    /// Works like ExecutePaymentTransaction but sends the status request. It returns true only when
    /// every check passes, because each check throws on failure.
    /// </summary>
    private bool GetTransactionStatusAndExecutePaymentTransaction(IOrder order)
    {
      PluginContext.Log.Info($"Get transaction status '{order.Number}' transactionId '{requestTransaction.Id}'");
      var transactionResponseXml = spinClient.ExecuteTransactionAsync(requestTransaction).Result;
      // The reply is parsed into responseTransaction before the error checks, so an exception
      // cheque can still show the terminal's reply.
      responseTransaction = XmlSerializeHelper.DerializeResponseTransaction(transactionResponseXml);
      spinClient.CheckIsResponseContainsError(transactionResponseXml);
      TransactionDataHelper.CheckIfTransactionSucceeded(responseTransaction);

      PluginContext.Log.Info($"Add transaction to paid cache '{order.Number}' id '{order.Id}'");
      // A sale found through status polling is cached the same way as a direct sale, so
      // ReturnPayment can void it later.
      paidTransCache.AddTransactionAsync(responseTransaction, order.Id).Wait();

      PluginContext.Log.Info("Payment executed successfuly");
      return true;
    }

    /// <summary>
    /// Voids the sum of the first payment on the order whose type id matches, using the transaction
    /// id cached for that order. First throws if no payment matches. Every failure is shown through
    /// ExceptionHandler and is not rethrown.
    /// </summary>
    public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      requestTransaction = new Transaction();
      responseTransaction = new ResponseTransaction();

      PluginContext.Log.Info("Returning Payment");

      try
      {
        if (!RestoHelpers.TryGetOrderById(orderId, out var order))
        {
          var unableReturn = "Order is null. Unable to return payment";
          PluginContext.Log.Warn(unableReturn);
          // The thrown exception has no message and only sends control to the catch below.
          throw new Exception();
        }

        Task.Run(async () => await ExecuteVoidTransactionAsync(order.Id, 
                                                               order.Payments.First(f => f.Type.Id.Equals(paymentTypeId)).Sum))
            .Wait();
        
        PluginContext.Log.Info($"Payment returned successfuly");
      }
      catch (Exception ex)
      {
        ExceptionHandler.Handle(ex, viewManager);
      }
      PluginContext.Log.Info($"----------------------------------------");
    }

    /// <summary>
    /// Only clears the shared request and response state. No data is collected here.
    /// </summary>
    public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      requestTransaction = new Transaction();
      responseTransaction = new ResponseTransaction();
    }

    public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
    public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;
    public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
    public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager) { }
    public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
    public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
    /// <summary>
    /// Returning null gives this remoted object an infinite lease, so it is not released while the
    /// front still holds a reference.
    /// </summary>
    public override object InitializeLifetimeService() => null;
    #endregion

    #region Helper methods
    private bool ExecutePaymentTransaction(IOrder order)
    {
      PluginContext.Log.Info($"Pay order '{order.Number}' id '{order.Id}'");
      var transactionResponseXml = spinClient.ExecuteTransactionAsync(requestTransaction).Result;
      responseTransaction = XmlSerializeHelper.DerializeResponseTransaction(transactionResponseXml);
      spinClient.CheckIsResponseContainsError(transactionResponseXml);
      TransactionDataHelper.CheckIfTransactionSucceeded(responseTransaction);
      paidTransCache.AddTransactionAsync(responseTransaction, order.Id).Wait();

      PluginContext.Log.Info("Payment executed successfuly");
      return true;
    }

    /// <summary>
    /// The amount voided is aprovedSum when one is given. Otherwise it is the payment sum plus all
    /// donations on the order, so a 50.00 payment with a 5.00 tip voids 55.00.
    /// </summary>
    private async Task ExecuteVoidTransactionAsync(Guid orderId, decimal paymentSum, decimal? aprovedSum = null)
    {
      // The transaction id is read from the paid cache by order id, so the sale must have been
      // cached by Pay first.
      var transactionId = Task.Run(() => paidTransCache.GetTransactionIdAsync(orderId)).Result;
      var order = PluginContext.Operations.GetOrderById(orderId);

      var donationSum = OrderHelper.GetDonations(orderId).Sum(d => d.Sum);

      //For VOID Transaction Amount sould be number(10.2)
      var amountForVoid = paymentSum + donationSum;

      requestTransaction = new VoidTransaction(spinClient.TerminalId, 
                                               spinClient.AuthorizationKey, 
                                               Math.Round(aprovedSum ?? amountForVoid, 2), 
                                               order.Number,
                                               transactionId.ToString());

      PluginContext.Log.Info($"Void payment: order '{order.Number}' id '{order.Id}'");
      var transactionResponseXml = await spinClient.ExecuteTransactionAsync(requestTransaction);
      responseTransaction = XmlSerializeHelper.DerializeResponseTransaction(transactionResponseXml);
      spinClient.CheckIsResponseContainsError(transactionResponseXml);
      TransactionDataHelper.CheckIfTransactionSucceeded(responseTransaction);
      // The order's entry is removed from the cache only after the void succeeds. A failed void
      // leaves it in place.
      await paidTransCache.RemoveTransactionAsync(responseTransaction, orderId);
      PluginContext.Log.Info($"Transaction voided successfuly");
    }

    /// <summary>
    /// Reads the Tip value that the terminal returned in the current responseTransaction, so it
    /// must run right after a successful sale or status reply.
    /// </summary>
    private void AddTipToIikoOrder(IOrder order, IOperationService operationService)
    {
      PluginContext.Log.Info($"Adding tip to order");
      var tipValue = TransactionDataHelper.GetDecimalValueFromExtData(responseTransaction, "Tip");

      if(tipValue == 0m)
      {
        PluginContext.Log.Info($"No tip entered on terminal");
        return;
      }

      // Uses the first donation type compatible with the order and that type's first payment type.
      // It throws if the order has no compatible type.
      var donationType = PluginContext.Operations.GetDonationTypesCompatibleWith(order).FirstOrDefault()
                         ?? throw new Exception("Cannot find tips type compatible with the order");
      var donationPaymentType = donationType.PaymentTypes.FirstOrDefault();

      // The donation is added with the PIN credentials taken at construction, not with the cashier
      // passed to Pay.
      operationService.AddDonation(
        credentials, 
        order,
        donationType, 
        donationPaymentType,
        null,
        true,
        tipValue);

      PluginContext.Log.Info($"Tip '{tipValue}' added. Order '{order.Number}' id '{order.Id}'");
    }

    /// <summary>
    /// Errors from the void are handled here and not rethrown, so the caller still prints the
    /// exception cheque and reports the original error.
    /// </summary>
    private void VoidTransactionWhenError(IOrder order, IViewManager viewManager, decimal paymentSum, decimal amountFromTerminal)
    {
      try
      {
        PluginContext.Log.Warn($"Exception thrown. Payment executed. Trying void transaction");

        Task.Run(() => ExecuteVoidTransactionAsync(order.Id, paymentSum, amountFromTerminal)).Wait();
      }
      catch (Exception innerEx)
      {
        ExceptionHandler.Handle(innerEx, viewManager);
      }
    }
    #endregion

    #region IDisposable implementation
    public void Dispose()
    {
      subscriptions.ForEach(s => s.Dispose());
    }
    #endregion
  }
}
