using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    [XmlTypeAttribute(TypeName = "request", IncludeInSchema = false)]
    public class TipAdjustTransaction : Transaction
    {
        public TipAdjustTransaction()
        {
        }

        /// <summary>
        /// Конструктор транзакции для корректировки чаевых
        /// </summary>
        /// <param name="terminalId">Ключ терминала</param>
        /// <param name="authorizationKey">Ключ авторизации</param>
        /// <param name="sourceTransId">Номер транзакции терминала</param>
        /// <param name="sourceTransAmount">Сумма транзакции для корректировки</param>
        /// <param name="tip">Чаевые</param>
        /// <param name="sourceInvoiceNumber">Номер инвойса (заказа)</param>
        /// <param name="sourcePan4Digits">Последние 4 цифры карты</param>
        public TipAdjustTransaction(
            string terminalId,
            string authorizationKey,
            string sourceTransId,
            decimal sourceTransAmount,
            decimal tip,
            int sourceInvoiceNumber,
            string sourcePan4Digits) : base(terminalId, authorizationKey)
        {
            this.TransactionType = "TipAdjust";
            this.Tip = tip;
            // The RefId is replaced with the source transaction's id, so the adjustment points at
            // the original sale instead of a new GUID.
            this.Id = sourceTransId;
            this.SourceTransAmount = sourceTransAmount;
            this.SourceTransactionInvoiceNumber = sourceInvoiceNumber;
            this.SourceTransactionPanNumberLast4Digits = sourcePan4Digits;
        }

        /// <summary>
        /// Сумма платежа
        /// </summary>
        [XmlElement(ElementName = "Amount")]
        public decimal SourceTransAmount { get; set; }

        /// <summary>
        /// Чаевые
        /// </summary>
        public decimal Tip { get; set; }

        /// <summary>
        /// Номер инвойса (заказа)
        /// </summary>
        [XmlElement(ElementName = "TicketNum")]
        public int SourceTransactionInvoiceNumber { get; set; }

        /// <summary>
        /// 4 последних цифры карты
        /// </summary>
        [XmlElement(ElementName = "AcntLast4")]
        public string SourceTransactionPanNumberLast4Digits { get; set; }
    }
}
