/*
 * XML status query for an earlier transaction; every value is fixed except the identifiers and the
 * payment type.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    /// <summary>
    /// With no XmlRoot, XmlSerializer names the root element after this type name, request.
    /// </summary>
    [XmlType(TypeName = "request",IncludeInSchema =false)]
    public class StatusTransaction
    {
        public StatusTransaction()
        {
        }

        /// <summary>
        /// terminalId fills RegisterId and authorizationKey fills AuthKey. TransType is Status,
        /// receipts are requested as Both but not printed, and SignCapable is the string true.
        /// </summary>
        public StatusTransaction(string terminalId, string authorizationKey, string tpn, string refId, string paymentType)
        {
            RegisterId = terminalId;
            AuthKey = authorizationKey;
            RefId = refId;
            TPN = tpn;
            SignCapable = "true";
            TransType = "Status";
            PaymentType = paymentType;
            GetReceipt = "Both";
            PrintReceipt = "No";
        }
        [XmlElement(ElementName = "RegisterId")]
        public string RegisterId { get; set; }
        [XmlElement(ElementName = "AuthKey")]
        public string AuthKey { get; set; }
        [XmlElement(ElementName = "RefId")]
        public string RefId { get; set; }
        [XmlElement(ElementName = "TPN")]
        public string TPN { get; set; }
        [XmlElement(ElementName = "SignCapable")]
        public string SignCapable { get; set; }
        [XmlElement(ElementName = "TransType")]
        public string TransType { get; set; }
        [XmlElement(ElementName = "PaymentType")]
        public string PaymentType { get; set; }
        [XmlElement(ElementName = "GetReceipt")]
        public string GetReceipt { get; set; }
        [XmlElement(ElementName = "PrintReceipt")]
        public string PrintReceipt { get; set; }
    }
}
