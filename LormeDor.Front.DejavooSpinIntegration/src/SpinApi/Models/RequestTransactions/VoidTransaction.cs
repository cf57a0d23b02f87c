using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    [XmlTypeAttribute(TypeName = "request", IncludeInSchema = false)]
    public class VoidTransaction : PaymentTransaction
    {
        public VoidTransaction()
        {
        }

        /// <summary>
        /// Констуктор транзакции для возврата
        /// </summary>
        /// <param name="terminalId">Ключ терминала</param>
        /// <param name="authorizationKey">Ключ авторизации</param>
        /// <param name="amount">Сумма</param>
        /// <param name="invoiceNumber">Номер инвойса (заказа)</param>
        /// <param name="transactionId">Номер транзакции</param>
        public VoidTransaction(string terminalId, string authorizationKey, decimal amount, int invoiceNumber, string transactionId)
            : base(terminalId, authorizationKey, amount, invoiceNumber)
        {
            // Void keeps the sale's amount and invoice number but reuses the original RefId, so
            // the terminal can match it to the sale.
            this.Id = transactionId;
            this.TransactionType = "Void";
        }
    }
}
