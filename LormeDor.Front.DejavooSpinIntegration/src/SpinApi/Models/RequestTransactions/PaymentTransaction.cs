/*
 * Base request for a credit sale on the terminal, carrying the amount and invoice number, with
 * receipts printed as Both and no signature capture. The void and no-tip requests derive from it
 * and reuse these fields.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    public class PaymentTransaction : Transaction
    {
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor; the values set by the other
        /// constructor are absent when it is used.
        /// </summary>
        public PaymentTransaction()
        {
        }

        /// <summary>
        /// Конструктор транзакции оплаты
        /// </summary>
        /// <param name="terminalId">Ключ терминала</param>
        /// <param name="authorizationKey">Ключ авторизации</param>
        /// <param name="amount">Сумма</param>
        /// <param name="invoiceNumber">Номер инвойса</param>
        public PaymentTransaction(
            string terminalId,
            string authorizationKey,
            decimal amount,
            int invoiceNumber) : base(terminalId, authorizationKey)
        {
            this.InvoiceNumber = invoiceNumber;
            this.Amount = amount;
            this.PaymentType = "Credit";
            // Derived types such as VoidTransaction overwrite TransactionType and Id after this
            // constructor has run.
            this.TransactionType = "Sale";
            this.PrintReceiptMode = "Both";
            this.SignatureCapture = "No";
        }

        /// <summary>
        /// Способ оплаты
        /// </summary>
        public string PaymentType { get; set; }

        /// <summary>
        /// Сумма платежа
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Номер инвойса (заказа)
        /// </summary>
        [XmlElement(ElementName = "InvNum")]
        public int InvoiceNumber { get; set; }

        [XmlElement(ElementName = "PrintReceipt")]
        public string PrintReceiptMode { get; set; }

        [XmlElement(ElementName = "SigCapture")]
        public string SignatureCapture { get; set; }
    }
}
