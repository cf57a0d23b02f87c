/*
 * XML invoice report holding an id attribute, free text and a nested response element read as
 * PayedInvoiceResponse, which can itself contain an InvoiceReport.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    [XmlRoot(ElementName = "InvoiceReport")]
    public class InvoiceReport
    {
        [XmlElement(ElementName = "response")]
        public PayedInvoiceResponse Response { get; set; }
        [XmlAttribute(AttributeName = "id")]
        public int Id { get; set; }
        [XmlText]
        public string Text { get; set; }
    }
}
