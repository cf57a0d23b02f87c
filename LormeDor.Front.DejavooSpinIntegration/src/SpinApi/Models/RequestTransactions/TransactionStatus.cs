/*
 * Request body that asks the terminal for the status of an earlier transaction.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    [XmlTypeAttribute(TypeName = "request", IncludeInSchema = false)]
    public class TransactionStatus : Transaction
    {
        public TransactionStatus()
        {
        }

        public TransactionStatus(string terminalId, string authorizationKey, string transactionId) : base(terminalId, authorizationKey)
        {
            TransactionType = "Status";
            // Replaces the fresh RefId from the base constructor with the earlier transaction's
            // id, so the request refers to that transaction rather than a new one.
            this.Id = transactionId;
            this.PaymentType = "Credit";
            this.PrintReceiptMode = "Both";
        }

        [XmlElement(ElementName = "PaymentType")]
        public string PaymentType { get; set; }

        [XmlElement(ElementName = "PrintReceipt")]
        public string PrintReceiptMode { get; set; }
    }
}
