/*
 * Builds XML print documents for a card-terminal payment plugin. The two FormChequeAdditionalInfo
 * overloads store an extra receipt section per order in a shared static dictionary. The other
 * methods look up the receipt printer and print a slip straight away. Each method starts with an
 * empty "doc" element and fills it with layout tags such as center, left, pair, table, line and
 * np. If anything throws, the method logs the partly built document as JSON and does not rethrow.
 * Values come from transaction objects, from the terminal response's additional data via
 * TransactionDataHelper, and from host order data, while a private helper decodes percent escapes
 * in the terminal's reason text.
 */
using LormeDor.Front.DejavooSpinIntegration.SpinApi;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LormeDor.Front.DejavooSpinIntegration.TRL.DTOs;

namespace LormeDor.Front.DejavooSpinIntegration
{
    /// <summary>
    /// All members are static, and the methods share only the stored-documents dictionary and the
    /// cached terminal name.
    /// </summary>
    public class PrintHelpers
    {
        /// <summary>
        /// Maps an order id to one extra receipt section and is filled by both
        /// FormChequeAdditionalInfo overloads. Dictionary.Add throws when the key is already
        /// present, so a second call for the same order fails inside its try, is logged, and leaves
        /// the first document in place.
        /// </summary>
        public static Dictionary<Guid, XElement> ChequesAdditionalInfo = new Dictionary<Guid, XElement>();
        /// <summary>
        /// Read once when the class's static fields are initialized and reused by the cancellation
        /// and report slips. The per-invoice and per-transaction error slips print terminal ids
        /// taken from their own input instead.
        /// </summary>
        private static readonly string terminalName = PluginContext.Operations.GetHostTerminal().Name;
        /// <summary>
        /// Stores an error section for the order instead of printing it. The invoice number and
        /// amount lines cast the transaction to PaymentTransaction. For any other Transaction
        /// subtype the cast gives null and the property read throws, so the catch logs the error
        /// and nothing is stored.
        /// </summary>
        public static void FormChequeAdditionalInfo(Guid orderId, Exception exception, Transaction transaction)
        {
            // Declared outside the try so the catch can serialize whatever was added before the
            // failure.
            var doc = new XElement("doc");
            try
            {
                // The same np element is passed several times. Because it already has a parent
                // after its first use, LINQ to XML adds a copy for each later occurrence, so every
                // one of them becomes its own break.
                XElement np = new XElement("np");

                doc.Add(
                    new XElement("center", "Exception Ticket"),
                    new XElement("left", "Exception message: " + exception.Message),
                    np,
                    new XElement("left", "Date: " + DateTime.Now.Date.ToString("yyyy-MM-dd")),
                    new XElement("left", "Time: " + DateTime.Now.ToString("HH:mm:ss")),
                    np,
                    new XElement("center", "Company: Harbor Bistro"),
                    np,
                    new XElement("left", "TerminalId: " + transaction.TerminalId),
                    new XElement("left", "AuthorizationKey: " + transaction.AuthorizationKey),
                    np,
                    new XElement("left", string.Format("InvoiceNumber: {0}", (transaction as PaymentTransaction).InvoiceNumber)),
                    new XElement("left", string.Format("Amount: {0}", (transaction as PaymentTransaction).Amount)),
                    np
                );

                // The dictionary is written only after the whole document is built, so a failure
                // above leaves no partial entry.
                ChequesAdditionalInfo.Add(orderId, doc);
                PluginContext.Log.Info("Cheque successfully formed!");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error addeing payment info for check  : " + JsonConvert.SerializeObject(doc), e);
            }
        }

        /// <summary>
        /// Builds the tip and signature section for an approved terminal response and stores it
        /// under the order id. Amounts come from the response's extended data and are rounded to
        /// cents. A zero tip prints blank fields, a signature line and a suggestion table. A
        /// nonzero tip prints the filled-in tip and total instead. Card type, entry mode, reference
        /// id, approval code, transaction number and batch number close the section in both cases.
        /// </summary>
        public static void FormChequeAdditionalInfo(Guid orderId, ResponseTransaction responseTransaction)
        {
            var doc = new XElement("doc");
            try
            {
                // The base sale amount feeds both the tip suggestions and the printed total.
                var amount = Math.Round(TransactionDataHelper.GetDecimalValueFromExtData(responseTransaction, "Amount"), 2);
                var total = Math.Round(TransactionDataHelper.GetDecimalValueFromExtData(responseTransaction, "TotalAmt"), 2);
                // Suggested tips are percentages of the base amount. For amount 42.00 this gives
                // 42.00 / 100 * 15 = 6.30, with 7.56 for 18% and 8.40 for 20%. The table then
                // shows totals of 48.30, 49.56 and 50.40.
                var tip15 = Math.Round((amount / 100) * 15, 2);
                var tip18 = Math.Round((amount / 100) * 18, 2);
                var tip20 = Math.Round((amount / 100) * 20, 2);
                // The tip reported by the terminal decides which layout is printed below.
                var tips = Math.Round(TransactionDataHelper.GetDecimalValueFromExtData(responseTransaction, "Tip"), 2);
                // The order's donation sum is only written to the log next to the terminal tip for
                // comparison. It does not change the slip.
                var order = PluginContext.Operations.GetOrderById(orderId);
                var tipsFromOrder = order.Donations.Sum(x => x.Sum);
                PluginContext.Log.Info($"Order #{order.Number}({order.Id}) tips info:\n\t" +
                    $"- tips from transaction {tips}\n\t" +
                    $"- tips from order {tipsFromOrder}");

                // These values are printed as strings exactly as returned.
                var batchNum = TransactionDataHelper.GetStringValueFromData(responseTransaction.AdditionalData, "BatchNum");
                var transNum = responseTransaction.TransactionNumberOnTerminal;
                var entryType = TransactionDataHelper.GetStringValueFromData(responseTransaction.AdditionalData, "EntryType");
                var cardType = TransactionDataHelper.GetStringValueFromData(responseTransaction.AdditionalData, "CardType");
                var refId = responseTransaction.Id;
                var authCode = responseTransaction.AuthCode;

                XElement np = new XElement("np");

                doc.Add(np);
                // With no tip, the amount shows the blank "_____,__" to be filled in by hand.
                // Otherwise the rounded tip follows "$" in the current culture's decimal format.
                doc.Add(
                    new XElement("pair",
                    new XAttribute("left", "TIP AMT:"),
                    new XAttribute("right", "$" + (tips == 0 ? "_____,__" : tips.ToString()))));
                doc.Add(np);
                // The filled-in total is computed here as amount plus terminal tip, so 42.00 with
                // a 6.00 tip prints 48.00.
                doc.Add(
                    new XElement("pair",
                    new XAttribute("left", "TOTAL AMT:"),
                    new XAttribute("right", "$" + (tips == 0 ? "_____,__" : Math.Round(amount + tips, 2).ToString()))));
                doc.Add(np);
                // The signature line and the suggestion table appear only when the terminal
                // reported a zero tip, leaving room for the customer to write one in.
                if (tips == 0)
                {
                    // The table has three centered columns. Its cells fill row by row: first the
                    // header row, then one row for each percentage. The Total cells hold the bare
                    // decimal without a "$".
                    doc.Add(
                        new XElement("center", "______________________________"),
                        new XElement("center", "signature"),
                        np,
                        new XElement("center", "Tip Suggestions"),
                        np,
                        new XElement("table",
                            new XElement("columns",
                                new XElement("column", new XAttribute("align", "center")),
                                new XElement("column", new XAttribute("align", "center")),
                                new XElement("column", new XAttribute("align", "center"))),
                            new XElement("cells",
                                new XElement("ct", "Percent"),
                                new XElement("ct", "Tip"),
                                new XElement("ct", "Total"),
                                new XElement("ct", "15%"),
                                new XElement("ct", $"${tip15}"),
                                new XElement("ct", Math.Round(amount + tip15, 2)),
                                new XElement("ct", "18%"),
                                new XElement("ct", $"${tip18}"),
                                new XElement("ct", Math.Round(amount + tip18, 2)),
                                new XElement("ct", "20%"),
                                new XElement("ct", $"${tip20}"),
                                new XElement("ct", Math.Round(amount + tip20, 2)))),
                        np);
                }
                // Card details are added whether or not a tip was present.
                doc.Add(
                    new XElement("left", "CREDIT CARD  " + cardType + "  " + entryType),
                    new XElement("left", "RefId:" + refId),
                    new XElement("pair",
                                 new XAttribute("left", "Resp:"),
                                 new XAttribute("right", "APPROVAL " + authCode)),
                        new XElement("pair",
                                 new XAttribute("left", "Trans #" + transNum),
                                 new XAttribute("right", "Batch #" + batchNum)),
                    np
                );

                // Reached only if every value above was read without error, so any exception
                // leaves the dictionary unchanged.
                ChequesAdditionalInfo.Add(orderId, doc);
                PluginContext.Log.Info("Cheque successfully formed!");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error addeing payment info for check  : " + JsonConvert.SerializeObject(doc), e);
            }
        }
        /// <summary>
        /// Prints a cancellation slip at once for a failed payment or tip adjustment. The amount,
        /// invoice number and reference id are chosen by the request's type, and the card and batch
        /// details come from the terminal response. For any other Transaction subtype they keep
        /// their defaults of 0 and empty strings.
        /// </summary>
        public static void PrintExceptionCheque(Transaction transaction, ResponseTransaction responseTransaction)
        {
            var doc = new XElement("doc");
            try
            {
                // When no printer is found, a notification is shown, a warning is logged, and the
                // method returns without printing.
                var printer = PluginContext.Operations.TryGetReceiptChequePrinter(false);
                if (printer == null)
                {
                    PluginContext.Operations.AddNotificationMessage("Cheque printing error, printer not found", "Spin plugin");
                    PluginContext.Log.Warn("Cheque printing error, printer not found");
                    return;
                }

                // These defaults are what get printed when the transaction is neither a payment
                // nor a tip adjustment.
                decimal amount = 0;
                string invoiceNumber = string.Empty,
                        returnedTransId = string.Empty;

                if (transaction is PaymentTransaction)
                {
                    var paymentTransaction = transaction as PaymentTransaction;
                    amount = Math.Round(paymentTransaction.Amount, 2);
                    invoiceNumber = paymentTransaction.InvoiceNumber.ToString();
                    returnedTransId = paymentTransaction.Id;
                }
                else if (transaction is TipAdjustTransaction)
                {
                    var tipAdjustTransaction = transaction as TipAdjustTransaction;
                    // For a tip adjustment, the printed amount and invoice belong to the source
                    // sale, not to the tip.
                    amount = Math.Round(tipAdjustTransaction.SourceTransAmount, 2);
                    invoiceNumber = tipAdjustTransaction.SourceTransactionInvoiceNumber.ToString();
                    returnedTransId = tipAdjustTransaction.Id;
                }
                var batchNum = TransactionDataHelper.GetStringValueFromData(responseTransaction.AdditionalData, "BatchNum");
                var entryType = TransactionDataHelper.GetStringValueFromData(responseTransaction.AdditionalData, "EntryType");
                var cardType = TransactionDataHelper.GetStringValueFromData(responseTransaction.AdditionalData, "CardType");

                XElement np = new XElement("np");

                // Rows of "*" symbols frame the venue header, and the same header is repeated on
                // the other error slips.
                doc.Add(new XElement("line", new XAttribute("symbols", "*")),
                    new XElement("center", new XElement("f2", "Harbor Bistro")),
                    new XElement("center", new XElement("f1", "100 Example Ave,  Springfield, ST 00000")),
                    new XElement("line", new XAttribute("symbols", "*")),
                    np,
                    new XElement("left", "CurrentTerminal: " + terminalName),
                    new XElement("left", "InvoiceNumber: " + invoiceNumber),
                    new XElement("center", new XElement("f2", "Transaction Cancelled")),
                    np,
                    new XElement("left", "Resp: " + responseTransaction.Message));
                // The reason text is percent-escaped and is decoded before printing. It is skipped
                // when null or empty, which also keeps the decoder from receiving null, since the
                // decoder calls Contains on its input.
                if (!string.IsNullOrEmpty(responseTransaction.Reason))
                    doc.Add(new XElement("left", "Message: " + StringFromStringWithHex(responseTransaction.Reason)));

                // A missing transaction or batch number prints as "Trans null" or "Batch null"
                // rather than an empty number.
                doc.Add(new XElement("left", "InvoiceNumber: " + invoiceNumber),
                    np,
                    new XElement("pair",
                                 new XAttribute("left", DateTime.Now.ToShortDateString()),
                                 new XAttribute("right", DateTime.Now.ToShortTimeString())),
                    np,
                    new XElement("left", "CREDIT CARD  " + cardType + "  " + entryType),
                    new XElement("left", "RefId:" + returnedTransId),
                    new XElement("pair", new XAttribute("left", "AMOUNT"), new XAttribute("right", string.Format("USD ${0}", amount))),
                    new XElement("pair",
                                 new XAttribute("left", "Trans " + (string.IsNullOrEmpty(responseTransaction.TransactionNumberOnTerminal) ? "null" : "#" + responseTransaction.TransactionNumberOnTerminal)),
                                 new XAttribute("right", "Batch " + (string.IsNullOrEmpty(batchNum) ? "null" : "#" + batchNum))),
                    new XElement("center", new XElement("f2", "CANCELED")),
                    np
                );

                // Print receives the document only once it is complete. An exception anywhere
                // above is logged with the partial document, and nothing prints.
                PluginContext.Operations.Print(printer, doc);
                PluginContext.Log.Info("Exception cheque successfully printed!");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error printing check for payment info: " + JsonConvert.SerializeObject(doc), e);
            }
        }
        /// <summary>
        /// Prints an error slip for an invoice that could not be processed. invoiceData.RefId must
        /// parse as a Guid, and Trans must hold at least one entry. Otherwise Guid.Parse or First
        /// throws, the catch logs, and nothing prints. When a single transaction is passed, its
        /// invoice number and batch replace the joined lists built from all entries.
        /// </summary>
        public static void PrintExceptionCheque(InvoiceDataModel invoiceData, string exceptionMessage, TransactionModel transaction = null)
        {
            var doc = new XElement("doc");
            try
            {
                // The order is looked up only so its number can appear on the slip.
                var order = PluginContext.Operations.GetOrderById(Guid.Parse(invoiceData.RefId));
                var printer = PluginContext.Operations.TryGetReceiptChequePrinter(false);
                // Every entry is joined as RefId(InvNum) with "|" between entries, so "a"/"1" and
                // "b"/"2" give "a(1)|b(2)". A null first batch number becomes empty, while a later
                // null adds only the separator. Batches null and "7" therefore give "|7".
                string refIds = invoiceData.Trans.First().RefId + "(" + invoiceData.Trans.First().InvNum + ")",
                       batchnums = invoiceData.Trans.First().BatchNum == null ? "" : invoiceData.Trans.First().BatchNum;
                foreach (var trans in invoiceData.Trans.Skip(1))
                {
                    refIds = refIds + "|" + trans.RefId + "(" + trans.InvNum + ")";
                }
                foreach (var trans in invoiceData.Trans.Skip(1))
                {
                    batchnums = batchnums + "|" + trans.BatchNum;
                }
                // This overload raises an error message rather than a notification when no printer
                // is found.
                if (printer == null)
                {
                    PluginContext.Operations.AddErrorMessage("Cheque printing error, printer not found", "Spin plugin");
                    PluginContext.Log.Warn("Cheque printing error, printer not found");
                    return;
                }

                XElement np = new XElement("np");

                // Amount and Tip are strings of cents, and entries whose value is null or empty
                // are skipped. For example, "1250" and "300" sum to 1550, which is cast to decimal
                // and divided by 100 to print "USD $15.50". A non-numeric value makes int.Parse
                // throw and aborts the whole slip.
                doc.Add(new XElement("line", new XAttribute("symbols", "*")),
                    new XElement("center", new XElement("f2", "Harbor Bistro")),
                    new XElement("center", new XElement("f1", "100 Example Ave,  Springfield, ST 00000")),
                    new XElement("line", new XAttribute("symbols", "*")),
                    np,
                    new XElement("left", "CurrentTerminal: " + invoiceData.RegId),
                    new XElement("left", $"OrderNumber: {order.Number}"),
                    new XElement("center", new XElement("f2", "Unable to process invoceData")),
                    np,
                    new XElement("left", "ErrorMessage: " + exceptionMessage),
                    np,
                    new XElement("left", "Invoice: " + (transaction != null ? transaction.InvNum : refIds)),
                    np,
                    new XElement("pair",
                                 new XAttribute("left", DateTime.Now.ToShortDateString()),
                                 new XAttribute("right", DateTime.Now.ToShortTimeString())),
                    np,
                    new XElement("left", "CREDIT CARD "),
                    new XElement("pair",
                                 new XAttribute("left", "AMOUNT"),
                                 new XAttribute("right", string.Format("USD ${0}", (decimal)invoiceData.Trans.Where(x => !string.IsNullOrEmpty(x.Amount)).Sum(x => int.Parse(x.Amount)) / 100))),
                    new XElement("pair",
                                 new XAttribute("left", "TIP AMOUNT"),
                                 new XAttribute("right", string.Format("USD ${0}", (decimal)invoiceData.Trans.Where(x => !string.IsNullOrEmpty(x.Tip)).Sum(x => int.Parse(x.Tip)) / 100))),
                    new XElement("left", "Batch " + (transaction != null ? transaction.BatchNum : batchnums)),
                    new XElement("center", new XElement("f2", "ERROR")),
                    np
                );

                PluginContext.Operations.Print(printer, doc);
                PluginContext.Log.Info("Exception cheque successfully printed!");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error printing check for payment info: " + JsonConvert.SerializeObject(doc), e);
            }
        }
        /// <summary>
        /// Prints an error slip for a single transaction record, with amounts stored in cents, so
        /// Amount 4999 prints "USD $49.99". The order number is V1, V2 and V3 joined with nothing
        /// between them.
        /// </summary>
        public static void PrintExceptionCheque(TransactionData transaction, string exceptionMessage)
        {
            var doc = new XElement("doc");
            try
            {
                // The printer is checked before any transaction field is read, so a missing
                // printer returns without touching the record.
                var printer = PluginContext.Operations.TryGetReceiptChequePrinter(false);
                if (printer == null)
                {
                    PluginContext.Operations.AddErrorMessage("Cheque printing error, printer not found", "Spin plugin");
                    PluginContext.Log.Warn("Cheque printing error, printer not found");
                    return;
                }

                XElement np = new XElement("np");

                // ExternalVoucherId is printed twice, once under its own label and once as RefId.
                // An empty approval code or batch number prints as "null".
                doc.Add(new XElement("line", new XAttribute("symbols", "*")),
                    new XElement("center", new XElement("f2", "Harbor Bistro")),
                    new XElement("center", new XElement("f1", "100 Example Ave,  Springfield, ST 00000")),
                    new XElement("line", new XAttribute("symbols", "*")),
                    np,
                    new XElement("left", "CurrentTerminal: " + transaction.TerminalId),
                    new XElement("left", "OrderNumber: " + transaction.V1 + transaction.V2 + transaction.V3),
                    new XElement("center", new XElement("f2", "Error in transaction processing")),
                    np,
                    new XElement("left", "ErrorMessage: " + exceptionMessage),
                    np,
                    new XElement("left", "ExternalVoucherId: " + transaction.ExternalVoucherId),
                    new XElement("left", "TransactionDate: " + transaction.DateTime),
                    np,
                    new XElement("pair",
                                 new XAttribute("left", DateTime.Now.ToShortDateString()),
                                 new XAttribute("right", DateTime.Now.ToShortTimeString())),
                    np,
                    new XElement("left", "CREDIT CARD  " + transaction.CardTypeName),
                    new XElement("left", "CARD INFO " + transaction.CardHolder + "(" + transaction.CardNumber + ")"),
                    new XElement("left", "RefId:" + transaction.ExternalVoucherId),
                    new XElement("pair",
                                 new XAttribute("left", "AMOUNT"),
                                 new XAttribute("right", string.Format("USD ${0}", (decimal)transaction.Amount / 100))),
                    new XElement("pair",
                                 new XAttribute("left", "TIP AMOUNT"),
                                 new XAttribute("right", string.Format("USD ${0}", (decimal)transaction.TipAmount / 100))),
                    new XElement("pair",
                                 new XAttribute("left", "AprovalCode " + (string.IsNullOrEmpty(transaction.AprovalCode) ? "null" : "#" + transaction.AprovalCode)),
                                 new XAttribute("right", "Batch " + (string.IsNullOrEmpty(transaction.BatchNumber) ? "null" : "#" + transaction.BatchNumber))),
                    new XElement("center", new XElement("f2", "ERROR")),
                    np
                );

                PluginContext.Operations.Print(printer, doc);
                PluginContext.Log.Info("Exception cheque successfully printed!");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error printing check for payment info: " + JsonConvert.SerializeObject(doc), e);
            }
        }
        /// <summary>
        /// Prints a warning slip after the amounts are checked following batch settlement. A null
        /// errorString prints an empty line. The sums are printed with default decimal formatting
        /// and no rounding.
        /// </summary>
        public static void PrintReportExceptionCheque(string terminal, string errorString, decimal? sumFromCache = null, decimal? sumFromReport = null)
        {
            var doc = new XElement("doc");
            try
            {
                var printer = PluginContext.Operations.TryGetReceiptChequePrinter(false);
                if (printer == null)
                {
                    PluginContext.Operations.AddNotificationMessage("Cheque printing error, printer not found", "Spin plugin");
                    PluginContext.Log.Warn("Cheque printing error, printer not found");
                    return;
                }

                XElement np = new XElement("np");

                doc.Add(new XElement("line", new XAttribute("symbols", "*")),
                    np,
                    new XElement("center", new XElement("split", new XElement("f1", "Error checking amounts after batch settlement"))),
                    np,
                    new XElement("center", new XElement("split", new XElement("f2", errorString ?? ""))),
                    np,
                    new XElement("left", "CurrentTerminal: " + terminalName),
                    new XElement("left", "SpinTerminal: " + terminal),
                    new XElement("pair",
                                 new XAttribute("left", DateTime.Now.ToShortDateString()),
                                 new XAttribute("right", DateTime.Now.ToShortTimeString())));
                // Both sums must be given for the comparison to print, so if either is null the
                // two amount lines are left out.
                if (sumFromCache != null && sumFromReport != null)
                {
                    doc.Add(
                    np,
                    new XElement("pair", new XAttribute("left", "Amount from cache"), new XAttribute("right", string.Format("USD ${0}", sumFromCache))),
                    new XElement("pair", new XAttribute("left", "Amount SPin report"), new XAttribute("right", string.Format("USD ${0}", sumFromReport)))
                    );
                }
                // The closing row of "*" symbols is added whether or not the sums were printed.
                doc.Add(
                    np,
                    new XElement("line", new XAttribute("symbols", "*"))
                );

                // A failure while printing is caught and logged like any other error in this
                // method.
                PluginContext.Operations.Print(printer, doc);
                PluginContext.Log.Info("Exception cheque successfully printed!");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error printing check for payment info: " + JsonConvert.SerializeObject(doc), e);
            }
        }
        /// <summary>
        /// Decodes %XX escapes. Each '%' is followed by two hex digits that stand for one byte,
        /// decoded on its own as UTF-8. For "A%20B", the escape "%20" decodes to a space, and the
        /// result is "A B".
        /// </summary>
        private static string StringFromStringWithHex(string stringWithHex)
        {
            // Text without any '%' is returned unchanged.
            if (stringWithHex.Contains("%"))
            {
                // "A%20B%2" splits into "A", "20B" and "2". "20B" turns "%20" into a space, while
                // "2" is too short and throws. After the final removal of '%' the result is "A
                // B2".
                string[] stringsWithHex = stringWithHex.Split('%');
                // The text before the first '%' is not an escape. Decoding replaces each escape
                // with its '%', so plain text with the same digits stays; the '%' signs left over
                // are removed at the end.
                foreach (var str in stringsWithHex.Skip(1))
                {
                    // Segments shorter than two characters or not valid hex throw here and are
                    // skipped, leaving their text as is.
                    try
                    {
                        string hexString = str.Substring(0, 2);
                        // hexString is always two characters, so the array holds one pair and each
                        // escape decodes to exactly one byte. A single byte above 7F is not valid
                        // UTF-8 on its own and decodes to the replacement character.
                        string[] hexValuesSplit = new string[hexString.Length / 2];

                        for (int i = 0; i < hexValuesSplit.Length; i++)
                        {
                            hexValuesSplit[i] = hexString.Substring(i * 2, 2);
                        }
                        var bytes = hexValuesSplit.Select(value => Convert.ToByte(value, 16)).ToArray();
                        var decodedHex = System.Text.Encoding.UTF8.GetString(bytes);
                        // Replace rewrites every occurrence of this escape at once. A later
                        // segment with the same two digits therefore finds nothing left to
                        // replace.
                        stringWithHex = stringWithHex.Replace("%" + hexString, decodedHex);
                    }
                    catch (Exception) { }
                }
                stringWithHex = stringWithHex.Replace("%", "");
            }
            return stringWithHex;
        }
    }
}
