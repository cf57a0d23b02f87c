/*
 * XML response for a paid or queried invoice, mapping each element to a property. It shares the
 * root name response with ListOfInvoicesResponse, so the caller decides which type to read; the
 * XML does not.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    [XmlRoot(ElementName = "response")]
    public class PayedInvoiceResponse
    {
        [XmlElement(ElementName = "RefId")]
        public string RefId { get; set; }
        /// <summary>
        /// RegisterId, InvNum, ResultCode, PNRef and TID are int, and MID and SN are double. An
        /// empty or non-numeric element makes XmlSerializer throw, while an absent element leaves
        /// 0.
        /// </summary>
        [XmlElement(ElementName = "RegisterId")]
        public int RegisterId { get; set; }
        [XmlElement(ElementName = "InvNum")]
        public int InvNum { get; set; }
        [XmlElement(ElementName = "ResultCode")]
        public int ResultCode { get; set; }
        [XmlElement(ElementName = "RespMSG")]
        public string RespMSG { get; set; }
        [XmlElement(ElementName = "Message")]
        public string Message { get; set; }
        [XmlElement(ElementName = "AuthCode")]
        public string AuthCode { get; set; }
        [XmlElement(ElementName = "PNRef")]
        public int PNRef { get; set; }
        [XmlElement(ElementName = "PaymentType")]
        public string PaymentType { get; set; }
        [XmlElement(ElementName = "TransType")]
        public string TransType { get; set; }
        [XmlElement(ElementName = "TID")]
        public int TID { get; set; }
        [XmlElement(ElementName = "MID")]
        public double MID { get; set; }
        [XmlElement(ElementName = "SN")]
        public double SN { get; set; }
        [XmlElement(ElementName = "HostSpecific")]
        public string HostSpecific { get; set; }
        [XmlElement(ElementName = "ExtData")]
        public string ExtData { get; set; }
        /// <summary>
        /// Nested report, which can itself contain another response.
        /// </summary>
        [XmlElement(ElementName = "InvoiceReport")]
        public InvoiceReport InvoiceReport { get; set; }
    }
}
