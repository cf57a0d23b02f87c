using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models
{
    /// <summary>
    /// Binds to the response element. Elements with no XmlElement attribute use the property name,
    /// for example PNRef.
    /// </summary>
    [XmlTypeAttribute(TypeName = "response", IncludeInSchema = false)]
    public class ResponseTransaction
    {
        /// <summary>
        /// Идентификатор транзакции
        /// </summary>
        [XmlElement(ElementName = "RefId")]
        public string Id { get; set; }

        /// <summary>
        /// ИД терминала
        /// </summary>
        [XmlElement(ElementName = "RegisterId")]
        public string TerminalId { get; set; }

        /// <summary>
        /// Номер транзакции терминала, необходим для дальнейшей связки с транзакций для выполнения операций типа "Report".
        /// </summary>
        [XmlElement(ElementName = "TransNum")]
        public string TransactionNumberOnTerminal { get; set; }

        /// <summary>
        /// Номер заказа F1
        /// </summary>
        [XmlElement(ElementName = "InvNum")]
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Код результата
        /// </summary>
        [XmlElement(ElementName = "ResultCode")]
        public string ResultCode { get; set; }

        /// <summary>
        /// Сообщение обработки транзакции
        /// </summary>
        [XmlElement(ElementName = "Message")]
        public string Message { get; set; }

        /// <summary>
        /// Text here may contain %XX escapes, which StringFromStringWithHex decodes.
        /// </summary>
        [XmlElement(ElementName = "RespMSG")]
        public string Reason { get; set; }

        /// <summary>
        /// Номер авторизации, выданный системой обработки кредитных карт
        /// </summary>
        [XmlElement(ElementName = "AuthCode")]
        public string AuthCode { get; set; }

        public string PNRef { get; set; }

        public string PaymentType { get; set; }

        public string Voided { get; set; }

        [XmlElement(ElementName = "TransType")]
        public string TransactionType { get; set; }

        /// <summary>
        /// Серийный номер оборудования
        /// </summary>
        [XmlElement(ElementName = "SN")]
        public string TerminalSerialNumber { get; set; }

        /// <summary>
        /// Остальные параметры через запятую
        /// </summary>
        [XmlElement(ElementName = "ExtData")]
        public string AdditionalData { get; set; }

        /// <summary>
        /// Включается, если были использованы запросы подтверждение суммы, PIN-код и т.д
        /// </summary>
        [XmlElement(ElementName = "CVMResult")]
        public string CvmResult { get; set; }

        [XmlElement(ElementName = "TransReport")]
        public string TransReport { get; set; }
    }

}
