using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    [XmlTypeAttribute(TypeName = "request", IncludeInSchema = false)]
    public class PaymentTransactionWithoutTip : PaymentTransaction
    {
        public PaymentTransactionWithoutTip()
        {
        }

        /// <summary>
        /// Конструктор транзакции (без чаевых), для создания транзакции оплаты
        /// </summary>
        /// <param name="terminalId">Ключ терминала</param>
        /// <param name="authorizationKey">Ключ авторизации</param>
        /// <param name="amount">Сумма</param>
        /// <param name="invoiceNumber">Номер инвойса (заказа)</param>
        public PaymentTransactionWithoutTip(string terminalId, string authorizationKey, decimal amount, int invoiceNumber)
            : base(terminalId, authorizationKey, amount, invoiceNumber)
        {
        }
    }
}
