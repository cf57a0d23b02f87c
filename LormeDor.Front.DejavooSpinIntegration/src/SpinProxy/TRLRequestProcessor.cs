/*
 * Handles payment-terminal requests against the front API in PluginContext.Operations. It can send
 * a terminal a list of today's orders and then answer each invoice the terminal selects. It can
 * also apply card transactions, as amount and tip, to an order as payment items and donations, and
 * close the order once payments cover its total. Three payment entry points do this: invoice data
 * with amounts taken from the request, invoice data with amounts re-read from the terminal by a
 * status request, and a single transaction matched to an order by a number carried in name/value
 * fields. All three record each applied transaction in the shared PaidTRLTransactionCache
 * instance. Their retry loops repeat only while an exception message contains the "already in use"
 * edit-session text, waiting sleepTime seconds each time; other errors print an exception cheque
 * and stop the retrying.
 */
using LormeDor.Front.DejavooSpinIntegration.Cache;
using LormeDor.Front.DejavooSpinIntegration.SpinApi;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;
using LormeDor.Front.DejavooSpinIntegration.TRL.DTOs;
using LormeDor.Front.DejavooSpinIntegration.TRL.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using static Resto.Front.Api.Extensions.OperationServiceExtensions;

namespace LormeDor.Front.DejavooSpinIntegration.SpinProxy
{
    /// <summary>
    /// Holds no per-request state beyond its three configuration-backed fields, so one instance can
    /// serve every request kind below.
    /// </summary>
    public class TRLRequestProcessor
    {
        /// <summary>
        /// Read once per instance and used as seconds: every retry delay below is sleepTime * 1000
        /// ms, so a setting of "5" waits 5000 ms. int.Parse throws while constructing the instance
        /// if the setting is missing or not an integer.
        /// </summary>
        readonly int sleepTime = int.Parse(ConfigurationManager.AppSettings["transactionStatusSleepTime"]);

        /// <summary>
        /// PIN passed to AuthenticateByPin before every order change, so all payments, donations
        /// and closings run under that user's credentials.
        /// </summary>
        readonly string iikoUserPin = ConfigurationManager.AppSettings["iikoUserPin"];

        /// <summary>
        /// Singleton cache shared with every other user of GetInstance; each successfully applied
        /// transaction is recorded here before its amount is counted toward the payment.
        /// </summary>
        readonly PaidTRLTransactionCache paidTransCache = PaidTRLTransactionCache.GetInstance();

        public TRLRequestProcessor()
        {
            // Parses the configured timeout as seconds, so "30" gives 00:00:30, and writes it to
            // the log; a missing or non-numeric setting makes double.Parse throw during
            // construction.
            var timeOut = TimeSpan.FromSeconds(double.Parse(ConfigurationManager.AppSettings["trlRequestsTimeOut"]));
            PluginContext.Log.Info($"TRLRequestProcessor SpinClient timeOut - {timeOut}");
        }

        /// <summary>
        /// Sends the terminal a filtered list of orders, then follows the terminal's invoice
        /// selections until it stops selecting; any failure is only logged, never rethrown.
        /// </summary>
        public async Task ProcessingRequestTransaction(ModelTranReq request)
        {
            await Task.Delay(500);
            try
            {
                var sendOrders = "All orders";
                IReadOnlyList<IOrder> orders;
                // The request kind is matched case-insensitively; any value other than delivery,
                // table or pickup falls to the default branch and keeps the "All orders" label.
                switch (request.Request.ToLower())
                {
                    case "delivery":
                        // Keeps delivery orders due today whose order type name does not contain
                        // "pick" in any case. Dates are compared as dd-MM-yyyy strings, so only
                        // the calendar day counts: 09:00 and 21:30 on the same day both match.
                        orders = PluginContext.Operations.GetDeliveryOrders(false).Where(o => o.ExpectedDeliverTime.ToString("dd-MM-yyyy") == DateTime.Now.ToString("dd-MM-yyyy") && !o.OrderType.Name.ToLower().Contains("pick")).ToList();
                        sendOrders = "Delivery orders";
                        break;
                    case "table":
                        // Table orders are taken from GetOrders(false, true) with no date filter.
                        orders = PluginContext.Operations.GetOrders(false, true);
                        sendOrders = "Table orders";
                        break;
                    case "pickup":
                        // Same day filter as the delivery branch but with the opposite order type
                        // test, so an order type named "Pickup" lands here and not under delivery.
                        orders = PluginContext.Operations.GetDeliveryOrders(false).Where(o => o.ExpectedDeliverTime.ToString("dd-MM-yyyy") == DateTime.Now.ToString("dd-MM-yyyy") && o.OrderType.Name.ToLower().Contains("pick")).ToList();
                        sendOrders = "Pickup orders";
                        break;
                    default:
                        // Keeps every order that is not a delivery order, plus delivery orders
                        // whose expected delivery day is today, using the same string-based day
                        // comparison.
                        orders = PluginContext.Operations.GetOrders(false, false).Where(o => !(o is Resto.Front.Api.Data.Orders.IDeliveryOrder) || (o is Resto.Front.Api.Data.Orders.IDeliveryOrder && (o as Resto.Front.Api.Data.Orders.IDeliveryOrder).ExpectedDeliverTime.ToString("dd-MM-yyyy") == DateTime.Now.ToString("dd-MM-yyyy"))).ToList();
                        break;
                }

                // The label in sendOrders and the filtered orders travel together, so the terminal
                // sees which kind of list it received.
                var invocesToSentData = new InvocesToSent(request.RegisterId, request.AuthKey, sendOrders, orders);
                var responseXml = await SpinClient.SentXmlObj(invocesToSentData);

                // The raw XML reply is searched as text; a Canceled or Error message ends the
                // exchange before any deserialization is attempted.
                if (responseXml.Contains("<Message>Canceled</Message>") || responseXml.Contains("<Message>Error</Message>"))
                {
                    return;
                }

                // The reply's ID is the number of the invoice the terminal picked. SentInvoiceInfo
                // matches it against Number in the same orders list that was sent, so the
                // selection must come from that list.
                var resp = XmlSerializeHelper.DerializeResponse<ListOfInvoicesResponse>(responseXml);
                responseXml = await SentInvoiceInfo(resp.RegisterId, request.AuthKey, resp.ID, orders);
                if (responseXml.Contains("<Message>Canceled</Message>"))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // Covers failures anywhere above, including deserialization and an unknown
                // selected number, and the method then returns normally.
                PluginContext.Log.Error($"{ex}");
            }
        }
        /// <summary>
        /// Sends the details of the order whose Number equals responseId. While the terminal
        /// answers Selected, it parses the next choice and calls itself, so each further selection
        /// adds one level of recursion. It returns the first reply that is not Selected. First
        /// throws if no order in the list has that number, and the exception reaches the caller's
        /// catch.
        /// </summary>
        private async Task<string> SentInvoiceInfo(string registerId, string authKey, int responseId, IReadOnlyList<IOrder> orders)
        {
            var invoiceInfoToSentData = new InvoceInfoToSent(registerId, authKey, orders.First(o => o.Number == responseId));
            var responseXml = await SpinClient.SentXmlObj(invoiceInfoToSentData);
            if (responseXml.Contains("<Message>Selected</Message>"))
            {
                var resp = XmlSerializeHelper.DerializeResponse<ListOfInvoicesResponse>(responseXml);
                responseXml = await SentInvoiceInfo(resp.RegisterId, authKey, resp.ID, orders);
            }
            return responseXml;
        }

        /// <summary>
        /// Applies every transaction in the invoice data, using amounts from the request, to the
        /// order whose id is InvoiceData.RefId. It then adds the total as one payment and, if the
        /// order is covered, marks a sent delivery as delivered and closes the order.
        /// </summary>
        public async Task ProcessingInvoiceDataRequest(ModelInDataReq requestFromSpin)
        {
            var errorMessage = string.Empty;
            // Kept across the retries below, so that a retry does not add the transactions or their payment again.
            var transactionsAdded = false;
            // Running total, in currency units, of the transactions applied in this pass; it is
            // reset to 0 once it has been turned into a payment.
            decimal sum = 0;
            do
            {
                var needToPayOrder = false;

                try
                {
                    errorMessage = string.Empty;

                    // RefId must be a Guid; a malformed value throws FormatException, which the
                    // outer catch prints as a cheque without retrying.
                    var order = PluginContext.Operations.GetOrderById(Guid.Parse(requestFromSpin.Request.InvoiceData.RefId));

                    PluginContext.Log.Info($"TRL, try payd order {order.Number} ({order.OrderType.Name})");

                    var credentials = PluginContext.Operations.AuthenticateByPin(iikoUserPin);

                    // The payment type is matched by exact name from the terminal settings; First
                    // throws if none matches, which ends processing through the outer catch.
                    var paymentType = PluginContext.Operations.GetPaymentTypes().First(p => p.Name == requestFromSpin.Request.TerminalAdditionalSettings.PaymentTypeName);

                    foreach (var transaction in requestFromSpin.Request.InvoiceData.Trans)
                    {
                        // After a retry caused by a conflict in the payment or closing steps, this
                        // skips every transaction, so their donations and cache entries are not
                        // repeated.
                        if (transactionsAdded)
                            break;
                        // Retries only the current transaction, and only while its error is the
                        // edit-session conflict; other errors fall through to the next
                        // transaction.
                        do
                        {
                            try
                            {
                                // Amount and Tip arrive as strings in cents, so "1250" becomes
                                // 12.50; decimal.Parse uses the current culture, and a non-numeric
                                // value throws into the catch below.
                                var paymentsSum = decimal.Parse(transaction.Amount) / 100;
                                var tipsSum = decimal.Parse(transaction.Tip) / 100;
                                PluginContext.Log.Info($"Tips sum =  {tipsSum}");

                                // Tips are applied only when positive. The donation type must be
                                // compatible with the order and match TipsTypeName, and its
                                // payment type must match TipsPaymentTypeName. Otherwise an
                                // exception with the missing name is thrown.
                                if (tipsSum > 0)
                                {
                                    var donationType = PluginContext.Operations.GetDonationTypesCompatibleWith(order).FirstOrDefault(dt => dt.Name == requestFromSpin.Request.TerminalAdditionalSettings.TipsTypeName);
                                    if (donationType != null)
                                    {
                                        var donationPaymentType = donationType.PaymentTypes.FirstOrDefault(x => x.Name == requestFromSpin.Request.TerminalAdditionalSettings.TipsPaymentTypeName);

                                        if (donationPaymentType != null)
                                        {
                                            var donationItem = order.Donations?.FirstOrDefault(x => x.Type == donationType);
                                            // AddDonation is skipped only when a donation of this
                                            // type already has exactly the tip sum. With an
                                            // existing 2.00 and a tip of 2.00 nothing is called;
                                            // with an existing 2.00 and a tip of 3.00, AddDonation
                                            // is called.
                                            if (donationItem == null || donationItem.Sum != tipsSum)
                                            {
                                                PluginContext.Operations.AddDonation(
                                                    credentials,
                                                    order,
                                                    donationType,
                                                    donationPaymentType,
                                                    sum: tipsSum);
                                                PluginContext.Log.Info($"Tips added ({donationPaymentType.Name})");
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info($"The tips has already been added to the order ({donationPaymentType.Name})");
                                            }
                                        }
                                        else
                                        {
                                            throw new Exception("Cannot find tips payment type named \"" + requestFromSpin.Request.TerminalAdditionalSettings.TipsPaymentTypeName + "\" in tips type \"" + requestFromSpin.Request.TerminalAdditionalSettings.TipsTypeName + "\"");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Cannot find tips type named \"" + requestFromSpin.Request.TerminalAdditionalSettings.TipsTypeName + "\"");
                                    }
                                }

                                // Re-reads the order so that the next transaction's donation check
                                // and the later payment steps see the donation just added.
                                order = PluginContext.Operations.GetOrderById(Guid.Parse(requestFromSpin.Request.InvoiceData.RefId));
                                // Recorded before adding to sum, so an exception from the cache
                                // leaves this transaction's amount out of the payment.
                                await paidTransCache.AddTransactionAsync(transaction, order.Id, requestFromSpin.RegisterId, requestFromSpin.AuthKey);
                                sum += paymentsSum;

                                errorMessage = string.Empty;
                                // Success clears the error and leaves the retry loop; the catch's
                                // delay runs only on failure.
                                break;
                            }
                            catch (Exception ex)
                            {
                                errorMessage = ex.Message;
                                PluginContext.Log.Warn(errorMessage);
                                PluginContext.Operations.AddNotificationMessage($"Cannot add transaction payments to order {order.Number}. Terminal {requestFromSpin.RegisterId} - \"{errorMessage}\" ", @"Dejavoo SPin");
                                // Conflict errors are retried silently. Any other error prints an
                                // exception cheque, then after the delay leaves the loop, so this
                                // transaction's amount is never added to sum.
                                if (!errorMessage.Contains("One or more objects used in edit session are already in use"))
                                {
                                    PrintHelpers.PrintExceptionCheque(requestFromSpin.Request.InvoiceData, ex.Message);
                                }
                                await Task.Delay(sleepTime * 1000);
                            }
                        }
                        while (errorMessage.Contains("One or more objects used in edit session are already in use"));
                    }
                    // Set even when some transactions failed, so a later retry of the outer loop
                    // never revisits any of them.
                    transactionsAdded = true;

                    // Delivery orders get a preliminary payment item and other orders a regular
                    // one. In both cases an existing item of this payment type is raised instead:
                    // an item of 10.00 plus a sum of 15.50 becomes 25.50.
                    if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder && sum > 0)
                    {
                        var paymentItem = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);
                        if (paymentItem != null)
                        {
                            PluginContext.Operations.ChangePaymentItemSum(paymentItem.Sum + sum, paymentItem, order, credentials);
                        }
                        else
                        {
                            PluginContext.Operations.AddPreliminaryPaymentItem(sum, null, paymentType, order as Resto.Front.Api.Data.Orders.IDeliveryOrder, credentials);
                        }

                        PluginContext.Log.Info($"Payment added  {sum} ({paymentType.Name})");
                    }
                    else if (sum > 0)
                    {
                        var paymentItem = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);

                        if (paymentItem != null)
                        {
                            PluginContext.Operations.ChangePaymentItemSum(paymentItem.Sum + sum, paymentItem, order, credentials);
                        }
                        else
                        {
                            PluginContext.Operations.AddPaymentItem(sum, null, paymentType, order, credentials);
                        }

                        PluginContext.Log.Info($"Payment added  {sum} ({paymentType.Name})");
                    }
                    else
                    {
                        PluginContext.Log.Info("Payment not added - sum is 0");
                    }
                    // Resetting here means that if a later step throws the conflict error, the
                    // retry skips the transactions and also adds no second payment.
                    sum = 0;

                    order = PluginContext.Operations.GetOrderById(Guid.Parse(requestFromSpin.Request.InvoiceData.RefId));

                    // The order counts as covered when payments reach or exceed ResultSum: a total
                    // of 40.00 with payments of 40.00 or 42.00 both qualify.
                    needToPayOrder = order.ResultSum <= order.Payments.Sum(x => x.Sum);

                    PluginContext.Log.Info($"Order is fully paid ({needToPayOrder}) - ({order.ResultSum})({order.Payments.Sum(x => x.Sum)})");

                    // A covered delivery still in SENT status is marked delivered with the current
                    // time in one edit session, and the order is re-read so PayOrder gets the
                    // updated version.
                    if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder && needToPayOrder && (order as Resto.Front.Api.Data.Orders.IDeliveryOrder).DeliveryStatus == DeliveryStatus.SENT)
                    {
                        var editSession = PluginContext.Operations.CreateEditSession();
                        editSession.SetDeliveryDelivered(order as Resto.Front.Api.Data.Orders.IDeliveryOrder);
                        editSession.ChangeDeliveryActualDeliverTime(DateTime.Now.ToLocalTime(), order as Resto.Front.Api.Data.Orders.IDeliveryOrder);
                        PluginContext.Operations.SubmitChanges(credentials, editSession);
                        PluginContext.Log.Info("Order status changed to delivered");
                        order = PluginContext.Operations.GetOrderById(Guid.Parse(requestFromSpin.Request.InvoiceData.RefId));
                    }

                    if (needToPayOrder)
                    {
                        // Closes the order under the PIN user's credentials; a conflict here is
                        // retried by the outer loop, with transactions and payment already
                        // applied.
                        PluginContext.Operations.PayOrder(credentials, order);
                        PluginContext.Log.Info("Order is closed");
                    }
                }
                catch (Exception ex)
                {
                    // Logs the whole request as JSON. Only the conflict text repeats the outer
                    // loop, after the delay; every other error prints a cheque and ends the
                    // method.
                    PluginContext.Log.Warn($"Error in ProcessingInvoiceDataRequest:\n{JsonConvert.SerializeObject(requestFromSpin)}\n{ex}");
                    errorMessage = ex.Message;
                    if (!errorMessage.Contains("One or more objects used in edit session are already in use"))
                    {
                        PrintHelpers.PrintExceptionCheque(requestFromSpin.Request.InvoiceData, ex.Message);
                    }
                    await Task.Delay(sleepTime * 1000);
                }
            }
            while (errorMessage.Contains("One or more objects used in edit session are already in use"));
        }

        /// <summary>
        /// Same flow as ProcessingInvoiceDataRequest, but each transaction's amount and tip come
        /// from a status query sent to the terminal rather than from the request, and only approved
        /// transactions are applied.
        /// </summary>
        public async Task ProcessingInvoiceDataRequestWhithStatusRequest(ModelInDataReq requestFromSpin)
        {
            var errorMessage = string.Empty;
            // Kept across the retries below, so that a retry does not add the transactions or their payment again.
            var transactionsAdded = false;
            decimal sum = 0;
            do
            {
                var needToPayOrder = false;

                try
                {
                    errorMessage = string.Empty;

                    var order = PluginContext.Operations.GetOrderById(Guid.Parse(requestFromSpin.Request.InvoiceData.RefId));

                    PluginContext.Log.Info($"TRL, try payd order {order.Number} ({order.OrderType.Name})");

                    var credentials = PluginContext.Operations.AuthenticateByPin(iikoUserPin);

                    var paymentType = PluginContext.Operations.GetPaymentTypes().First(p => p.Name == requestFromSpin.Request.TerminalAdditionalSettings.PaymentTypeName);

                    foreach (var transaction in requestFromSpin.Request.InvoiceData.Trans)
                    {
                        if (transactionsAdded)
                            break;
                        try
                        {
                            errorMessage = string.Empty;
                            // The status query identifies the transaction by the invoice's Tpn and
                            // the transaction's own RefId and PaymType.
                            var statusRequestData = new StatusTransaction(requestFromSpin.RegisterId, requestFromSpin.AuthKey, requestFromSpin.Request.InvoiceData.Tpn, transaction.RefId, transaction.PaymType);
                            // Counts status polls for this transaction; it chooses the delay and
                            // drives the periodic notification below.
                            var i = 0;
                            ResponseTransaction responseTransaction;
                            do
                            {
                                // Each poll sends a fresh status request. The first reply is
                                // followed by a 1 second wait and every later one by sleepTime
                                // seconds, whatever the reply said.
                                responseTransaction = XmlSerializeHelper.DerializeResponse<ResponseTransaction>(await SpinClient.SentXmlObj(statusRequestData));
                                if (i > 0)
                                {
                                    await Task.Delay(sleepTime * 1000);
                                }
                                else
                                {
                                    await Task.Delay(1000);
                                }
                                i++;

                                // Approval is detected case-insensitively by the substring
                                // "approv", so a message such as "Approved" qualifies.
                                if (responseTransaction.Message.ToLower().Contains("approv"))
                                {
                                    do
                                    {
                                        try
                                        {
                                            // These values are already in currency units, unlike
                                            // the cents strings in the other method. Math.Round
                                            // uses banker's rounding, so 12.345 becomes 12.34 and
                                            // 12.355 becomes 12.36.
                                            var paymentsSum = Math.Round(TransactionDataHelper.GetDecimalValueFromExtData(responseTransaction, "Amount"), 2);
                                            var tipsSum = Math.Round(TransactionDataHelper.GetDecimalValueFromExtData(responseTransaction, "Tip"), 2);

                                            PluginContext.Log.Info($"Tips sum =  {tipsSum}");

                                            if (tipsSum > 0)
                                            {
                                                var donationType = PluginContext.Operations.GetDonationTypesCompatibleWith(order).FirstOrDefault(dt => dt.Name == requestFromSpin.Request.TerminalAdditionalSettings.TipsTypeName);
                                                if (donationType != null)
                                                {
                                                    var donationPaymentType = donationType.PaymentTypes.FirstOrDefault(x => x.Name == requestFromSpin.Request.TerminalAdditionalSettings.TipsPaymentTypeName);

                                                    if (donationPaymentType != null)
                                                    {
                                                        var donationItem = order.Donations?.FirstOrDefault(x => x.Type == donationType);
                                                        if (donationItem == null || donationItem.Sum != tipsSum)
                                                        {
                                                            PluginContext.Operations.AddDonation(
                                                                credentials,
                                                                order,
                                                                donationType,
                                                                donationPaymentType,
                                                                sum: tipsSum);
                                                            PluginContext.Log.Info($"Tips added ({donationPaymentType.Name})");
                                                        }
                                                        else
                                                        {
                                                            PluginContext.Log.Info($"The tips has already been added to the order ({donationPaymentType.Name})");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        throw new Exception("Cannot find tips payment type named \"" + requestFromSpin.Request.TerminalAdditionalSettings.TipsPaymentTypeName + "\" in tips type \"" + requestFromSpin.Request.TerminalAdditionalSettings.TipsTypeName + "\"");
                                                    }
                                                }
                                                else
                                                {
                                                    throw new Exception("Cannot find tips type named \"" + requestFromSpin.Request.TerminalAdditionalSettings.TipsTypeName + "\"");
                                                }
                                            }

                                            order = PluginContext.Operations.GetOrderById(Guid.Parse(requestFromSpin.Request.InvoiceData.RefId));
                                            // This cache overload takes the status reply, not the
                                            // request's transaction, together with the order id
                                            // and auth key.
                                            await paidTransCache.AddTransactionAsync(responseTransaction, order.Id, requestFromSpin.AuthKey);
                                            sum += paymentsSum;

                                            errorMessage = string.Empty;
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            // Conflict errors repeat the approved-transaction
                                            // step. Other errors are logged and notified but print
                                            // no cheque here, and processing continues with the
                                            // status-loop check.
                                            errorMessage = ex.Message;
                                            PluginContext.Log.Warn(errorMessage);
                                            PluginContext.Operations.AddNotificationMessage($"Cannot add transaction payments to order {order.Number}. " +
                                                $"Terminal {requestFromSpin.RegisterId} - \"{errorMessage}\" ", @"Dejavoo SPin");
                                            await Task.Delay(sleepTime * 1000);
                                        }
                                    }
                                    while (errorMessage.Contains("One or more objects used in edit session are already in use"));
                                }
                                else
                                {
                                    // A reply that is not approved is only logged; whether polling
                                    // continues depends on the condition at the end of the loop.
                                    PluginContext.Log.Info($"Transacrion status {responseTransaction.Message} ({responseTransaction.Reason})");
                                }

                                // Posts a notification on every tenth poll (i = 10, 20, ...) with
                                // the terminal's reason, so a long wait on a busy or disconnected
                                // terminal becomes visible.
                                if (i % 10 == 0)
                                {
                                    PluginContext.Operations.AddNotificationMessage($"Cannot add transaction payments to order {order.Number}. Terminal {requestFromSpin.RegisterId} - \"{responseTransaction.Reason}\" ", @"Dejavoo SPin");
                                }
                            }
                            // Polling continues only while the reply is Error with a reason of
                            // "Terminal in use" or "Terminal not connected to SPIn Proxy server";
                            // approved, declined or any other reply ends it.
                            while (responseTransaction.Message == "Error"
                                && (responseTransaction.Reason == "Terminal in use" || responseTransaction.Reason == "Terminal not connected to SPIn Proxy server"));
                        }
                        catch (Exception ex)
                        {
                            // Catches failures of the status request or its deserialization for
                            // one transaction and moves on to the next. A cheque is printed unless
                            // the last recorded error is the conflict text.
                            PluginContext.Log.Error($"Error in transaction:\n{JsonConvert.SerializeObject(transaction)}\n{ex}");
                            if (!errorMessage.Contains("One or more objects used in edit session are already in use"))
                            {
                                PrintHelpers.PrintExceptionCheque(requestFromSpin.Request.InvoiceData, ex.Message);
                            }
                        }
                    }
                    // From here the payment, delivery and closing steps match
                    // ProcessingInvoiceDataRequest, using the sum of approved amounts only.
                    transactionsAdded = true;

                    if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder && sum > 0)
                    {
                        var paymentItem = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);
                        if (paymentItem != null)
                        {
                            PluginContext.Operations.ChangePaymentItemSum(paymentItem.Sum + sum, paymentItem, order, credentials);
                        }
                        else
                        {
                            PluginContext.Operations.AddPreliminaryPaymentItem(sum, null, paymentType, order as Resto.Front.Api.Data.Orders.IDeliveryOrder, credentials);
                        }

                        PluginContext.Log.Info($"Payment added  {sum} ({paymentType.Name})");
                    }
                    else if (sum > 0)
                    {
                        var paymentItem = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);

                        if (paymentItem != null)
                        {
                            PluginContext.Operations.ChangePaymentItemSum(paymentItem.Sum + sum, paymentItem, order, credentials);
                        }
                        else
                        {
                            PluginContext.Operations.AddPaymentItem(sum, null, paymentType, order, credentials);
                        }

                        PluginContext.Log.Info($"Payment added  {sum} ({paymentType.Name})");
                    }
                    else
                    {
                        PluginContext.Log.Info("Payment not added - sum is 0");
                    }
                    sum = 0;

                    order = PluginContext.Operations.GetOrderById(Guid.Parse(requestFromSpin.Request.InvoiceData.RefId));

                    needToPayOrder = order.ResultSum <= order.Payments.Sum(x => x.Sum);

                    PluginContext.Log.Info($"Order is fully paid ({needToPayOrder}) - ({order.ResultSum})({order.Payments.Sum(x => x.Sum)})");

                    if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder && needToPayOrder && (order as Resto.Front.Api.Data.Orders.IDeliveryOrder).DeliveryStatus == DeliveryStatus.SENT)
                    {
                        var editSession = PluginContext.Operations.CreateEditSession();
                        editSession.SetDeliveryDelivered(order as Resto.Front.Api.Data.Orders.IDeliveryOrder);
                        editSession.ChangeDeliveryActualDeliverTime(DateTime.Now.ToLocalTime(), order as Resto.Front.Api.Data.Orders.IDeliveryOrder);
                        PluginContext.Operations.SubmitChanges(credentials, editSession);
                        PluginContext.Log.Info("Order status changed to delivered");
                        order = PluginContext.Operations.GetOrderById(Guid.Parse(requestFromSpin.Request.InvoiceData.RefId));
                    }

                    if (needToPayOrder)
                    {
                        PluginContext.Operations.PayOrder(credentials, order);
                        PluginContext.Log.Info("Order is closed");
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"Error in ProcessingInvoiceDataRequest:\n{JsonConvert.SerializeObject(requestFromSpin)}\n{ex}");
                    errorMessage = ex.Message;
                    if (!errorMessage.Contains("One or more objects used in edit session are already in use"))
                    {
                        PrintHelpers.PrintExceptionCheque(requestFromSpin.Request.InvoiceData, ex.Message);
                    }
                    await Task.Delay(sleepTime * 1000);
                }
            }
            while (errorMessage.Contains("One or more objects used in edit session are already in use"));
        }

        /// <summary>
        /// Applies one transaction to the open order whose number it carries. It returns NoContent
        /// when the order cannot be found or used, Conflict when the cafe session is closed, and OK
        /// once the loop ends, which includes after any other error that is not the edit-session
        /// conflict.
        /// </summary>
        public async Task<HttpStatusCode> ProcessingTransactionDataRequest(ModelTranDataReq requestFromSAN)
        {
            var errorMessage = string.Empty;
            // Declared outside the loop so the outer catch can name the order number in its error
            // message.
            var orderNumber = 0;
            // Kept across the retries below, so that a retry does not add the transaction or its payment again.
            var transactionAdded = false;
            decimal sum = 0;
            do
            {
                // Starts as an empty instance so the outer catch always has a transaction to print
                // even if reading the request throws.
                var transaction = new TransactionData();

                try
                {
                    errorMessage = string.Empty;

                    #region Parse fields from request XML

                    transaction = requestFromSAN.Request.TransactionData;

                    // The order number is taken from the first of N1, N2 or N3 whose name,
                    // ignoring case, is "order number". For example N2 "Order Number" with V2 "57"
                    // gives 57. If none matches, orderNumber stays at its current value.
                    if (transaction.N1.ToLower() == "order number")
                    {
                        if (!int.TryParse(transaction.V1, out orderNumber))
                        {
                            var msg = $"Transaction({transaction.Id}) will not be added to the order, cannot parse string \"{transaction.V1}\" to order number.";
                            PluginContext.Operations.AddErrorMessage(msg, @"Dejavoo SPin");
                            PluginContext.Log.Warn(msg);
                            return HttpStatusCode.NoContent;
                        }
                    }
                    else if (transaction.N2.ToLower() == "order number")
                    {
                        if (!int.TryParse(transaction.V2, out orderNumber))
                        {
                            var msg = $"Transaction({transaction.Id}) will not be added to the order, cannot parse string \"{transaction.V2}\" to order number.";
                            PluginContext.Operations.AddErrorMessage(msg, @"Dejavoo SPin");
                            PluginContext.Log.Warn(msg);
                            return HttpStatusCode.NoContent;
                        }
                    }
                    else if (transaction.N3.ToLower() == "order number")
                    {
                        if (!int.TryParse(transaction.V3, out orderNumber))
                        {
                            var msg = $"Transaction({transaction.Id}) will not be added to the order, cannot parse string \"{transaction.V3}\" to order number.";
                            PluginContext.Operations.AddErrorMessage(msg, @"Dejavoo SPin");
                            PluginContext.Log.Warn(msg);
                            return HttpStatusCode.NoContent;
                        }
                    }
                    #endregion


                    #region Processing transaction and order

                    // The order is looked up by Number among the orders from GetOrders(false,
                    // false); the first match is used.
                    var order = PluginContext.Operations.GetOrders(false, false).FirstOrDefault(o => o.Number == orderNumber);

                    #region Determine error if process transaction fail

                    if (order == null)
                    {
                        var msg = $"Transaction({transaction.Id}) will not be added to the order({orderNumber}), cannot finde order by number.";
                        PluginContext.Operations.AddErrorMessage(msg, @"Dejavoo SPin");
                        PluginContext.Log.Warn(msg);
                        return HttpStatusCode.NoContent;
                    }

                    // Closed orders are refused without touching the transaction, since they can
                    // no longer take payments.
                    if (order.CloseTime.HasValue)
                    {
                        var msg = $"Transaction({transaction.Id}) will not be added to the order({orderNumber}), the order is already closed.";
                        PluginContext.Operations.AddErrorMessage(msg, @"Dejavoo SPin");
                        PluginContext.Log.Warn(msg);
                        return HttpStatusCode.NoContent;
                    }

                    // The transaction time is parsed with invariant culture and adjusted to UTC,
                    // then compared with the order's OpenTime; an unparsable value throws into the
                    // outer catch.
                    var trTime = DateTime.Parse(transaction.DateTime, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal);

                    // A transaction dated before the order was opened is refused, because it
                    // cannot belong to this order.
                    if (order.OpenTime > trTime)
                    {
                        PluginContext.Operations.AddErrorMessage($"Transaction({transaction.Id}) will not be added to the order({orderNumber}),transaction time is older than order creation time.", @"Dejavoo SPin");
                        PluginContext.Log.Warn($"Transaction({transaction.Id}) will not be added to the order({orderNumber}),transaction time is older than order creation time.\n\tTransaction - {trTime.ToLongDateString()} {trTime.ToLongTimeString()}\n\tOrder - {order.OpenTime.ToLongDateString()} {order.OpenTime.ToLongTimeString()}");
                        return HttpStatusCode.NoContent;
                    }
                    #endregion

                    PluginContext.Log.Info($"TRL, try payd order {order.Number} ({order.OrderType.Name})");

                    var credentials = PluginContext.Operations.AuthenticateByPin(iikoUserPin);

                    var paymentType = PluginContext.Operations.GetPaymentTypes().First(p => p.Name == requestFromSAN.Request.TerminalAdditionalSettings.PaymentTypeName);

                    // Reset on every pass of the outer loop and set again only after the payment
                    // step.
                    var needToPayOrder = false;

                    do
                    {
                        try
                        {
                            // Checked inside the retry loop so that an outer retry after a
                            // conflict in the payment or closing steps does not apply the tip or
                            // cache entry twice.
                            if (transactionAdded)
                                break;

                            // Amount and TipAmount are numeric cents here, so 1999 becomes 19.99
                            // after the cast and division.
                            var paymentsSum = (decimal)(transaction.Amount) / 100;
                            var tipsSum = (decimal)(transaction.TipAmount) / 100;

                            PluginContext.Log.Info($"Tips sum =  {tipsSum}");

                            if (tipsSum > 0)
                            {
                                var donationType = PluginContext.Operations.GetDonationTypesCompatibleWith(order).FirstOrDefault(dt => dt.Name == requestFromSAN.Request.TerminalAdditionalSettings.TipsTypeName);

                                if (donationType != null)
                                {
                                    var donationPaymentType = donationType.PaymentTypes.FirstOrDefault(x => x.Name == requestFromSAN.Request.TerminalAdditionalSettings.TipsPaymentTypeName);

                                    if (donationPaymentType != null)
                                    {
                                        var donationItem = order.Donations?.FirstOrDefault(x => x.Type == donationType);
                                        if (donationItem == null || donationItem.Sum != tipsSum)
                                        {
                                            PluginContext.Operations.AddDonation(
                                                credentials,
                                                order,
                                                donationType,
                                                donationPaymentType,
                                                sum: tipsSum);
                                            PluginContext.Log.Info($"Tips added ({donationPaymentType.Name})");
                                        }
                                        else
                                        {
                                            PluginContext.Log.Info($"The tips has already been added to the order ({donationPaymentType.Name})");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Cannot find tips payment type named \"" + requestFromSAN.Request.TerminalAdditionalSettings.TipsPaymentTypeName + "\" in tips type \"" + requestFromSAN.Request.TerminalAdditionalSettings.TipsTypeName + "\"");
                                    }
                                }
                                else
                                {
                                    throw new Exception("Cannot find tips type named \"" + requestFromSAN.Request.TerminalAdditionalSettings.TipsTypeName + "\"");
                                }
                            }

                            // Re-read by id so the payment steps see any donation just added.
                            order = PluginContext.Operations.GetOrderById(order.Id);
                            // This overload records the transaction with the order id only.
                            await paidTransCache.AddTransactionAsync(transaction, order.Id);
                            sum += paymentsSum;

                            errorMessage = string.Empty;
                            break;
                        }
                        catch (Exception ex)
                        {
                            errorMessage = ex.Message;
                            PluginContext.Log.Warn(errorMessage);
                            PluginContext.Operations.AddErrorMessage($"Cannot add transaction payments to order {order.Number}. Terminal {requestFromSAN.RegisterId} - \"{errorMessage}\" ", @"Dejavoo SPin");
                            // A closed cafe session ends the method at once with Conflict and
                            // prints no cheque; the conflict text retries, and any other error
                            // prints a cheque and ends the retry loop.
                            if (errorMessage.Contains("Cafe session is closed"))
                            {
                                return HttpStatusCode.Conflict;
                            }
                            else if (!errorMessage.Contains("One or more objects used in edit session are already in use"))
                            {
                                PrintHelpers.PrintExceptionCheque(transaction, ex.Message);
                            }
                            await Task.Delay(sleepTime * 1000);
                        }
                    }
                    while (errorMessage.Contains("One or more objects used in edit session are already in use"));
                    // Set even when the transaction failed with an error other than the conflict,
                    // so a later outer retry skips it.
                    transactionAdded = true;

                    if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder && sum > 0)
                    {
                        var paymentItem = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);
                        if (paymentItem != null)
                        {
                            PluginContext.Operations.ChangePaymentItemSum(paymentItem.Sum + sum, paymentItem, order, credentials);
                        }
                        else
                        {
                            PluginContext.Operations.AddPreliminaryPaymentItem(sum, null, paymentType, order as Resto.Front.Api.Data.Orders.IDeliveryOrder, credentials);
                        }

                        PluginContext.Log.Info($"Payment added  {sum} ({paymentType.Name})");
                        // Unlike the invoice methods, this path also posts a notification to the
                        // front when a payment is added.
                        PluginContext.Operations.AddNotificationMessage($"Order №{order.Number} added payment", @"Dejavoo SPin");
                    }
                    else if (sum > 0)
                    {
                        var paymentItem = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);

                        if (paymentItem != null)
                        {
                            PluginContext.Operations.ChangePaymentItemSum(paymentItem.Sum + sum, paymentItem, order, credentials);
                        }
                        else
                        {
                            PluginContext.Operations.AddPaymentItem(sum, null, paymentType, order, credentials);
                        }

                        PluginContext.Log.Info($"Payment added  {sum} ({paymentType.Name})");
                        PluginContext.Operations.AddNotificationMessage($"Order №{order.Number} added payment", @"Dejavoo SPin");
                    }
                    else
                    {
                        PluginContext.Log.Info("Payment not added - sum is 0");
                    }
                    // Reset so that an outer retry after a later conflict adds no second payment.
                    sum = 0;

                    order = PluginContext.Operations.GetOrderById(order.Id);

                    // When payments exceed the order total, the item of this payment type, if any,
                    // is set to ResultSum itself. For example, a total of 50.00 with that item at
                    // 55.00 leaves it at 50.00, and a warning is logged, shown and printed.
                    if (order.ResultSum < order.Payments.Sum(x => x.Sum))
                    {
                        var paymentItem = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);
                        if (paymentItem != null)
                        {
                            PluginContext.Operations.ChangePaymentItemSum(order.ResultSum, paymentItem, order, credentials);
                            var warningMsg = $"Added payments sum more then order result sum. Changed order payment({paymentType.Name}) sum to {order.ResultSum}";
                            PluginContext.Log.Warn(warningMsg);
                            PluginContext.Operations.AddWarningMessage(warningMsg, @"Dejavoo SPin");
                            PrintHelpers.PrintExceptionCheque(transaction, warningMsg);
                        }

                        order = PluginContext.Operations.GetOrderById(order.Id);
                    }

                    // Uses exact equality rather than the at-least test of the invoice methods, so
                    // if payments still exceed the total after the adjustment above, the order is
                    // not closed.
                    needToPayOrder = order.ResultSum == order.Payments.Sum(x => x.Sum);

                    PluginContext.Log.Info($"Order is fully paid ({needToPayOrder}) - ({order.ResultSum})({order.Payments.Sum(x => x.Sum)})");

                    // A covered delivery in SENT status is marked delivered with the current time
                    // and re-read before closing, as in the invoice methods, with a notification
                    // added.
                    if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder && needToPayOrder && (order as Resto.Front.Api.Data.Orders.IDeliveryOrder).DeliveryStatus == DeliveryStatus.SENT)
                    {
                        var editSession = PluginContext.Operations.CreateEditSession();
                        editSession.SetDeliveryDelivered(order as Resto.Front.Api.Data.Orders.IDeliveryOrder);
                        editSession.ChangeDeliveryActualDeliverTime(DateTime.Now.ToLocalTime(), order as Resto.Front.Api.Data.Orders.IDeliveryOrder);
                        PluginContext.Operations.SubmitChanges(credentials, editSession);
                        PluginContext.Log.Info("Order status changed to delivered");
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        PluginContext.Operations.AddNotificationMessage($"Order №{order.Number} status changed to delivered", @"Dejavoo SPin");
                    }

                    if (needToPayOrder)
                    {
                        // The closing notification is posted before PayOrder, so it appears even
                        // if PayOrder then throws.
                        PluginContext.Operations.AddNotificationMessage($"Order №{order.Number} is closed", @"Dejavoo SPin");
                        PluginContext.Operations.PayOrder(credentials, order);
                        PluginContext.Log.Info("Order is closed");
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Logs the full request as JSON and raises an error message naming the parsed
                    // order number. The cafe-session and conflict texts are handled as in the
                    // inner catch.
                    PluginContext.Log.Warn($"Error in ProcessingTransactionDataRequest:\n{JsonConvert.SerializeObject(requestFromSAN)}\n{ex}");
                    errorMessage = ex.Message;
                    PluginContext.Operations.AddErrorMessage($"Cannot add transaction payments to order {orderNumber}. Terminal {requestFromSAN.RegisterId} - \"{errorMessage}\" ", @"Dejavoo SPin");
                    if (errorMessage.Contains("Cafe session is closed"))
                    {
                        return HttpStatusCode.Conflict;
                    }
                    else if (!errorMessage.Contains("One or more objects used in edit session are already in use"))
                    {
                        PrintHelpers.PrintExceptionCheque(transaction, ex.Message);
                    }
                    await Task.Delay(sleepTime * 1000);
                }
            }
            while (errorMessage.Contains("One or more objects used in edit session are already in use"));

            // Reached after success and after any error that ended the loop without returning, so
            // OK does not by itself mean a payment was added.
            return HttpStatusCode.OK;
        }
    }
}
