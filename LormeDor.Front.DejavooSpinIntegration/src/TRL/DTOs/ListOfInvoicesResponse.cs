/*
 * XML response to an invoice list request. ID must be an integer, or XmlSerializer fails while
 * reading it.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    [XmlRoot(ElementName = "response")]
    public class ListOfInvoicesResponse
    {
        [XmlElement(ElementName = "RegisterId")]
        public string RegisterId { get; set; }
        [XmlElement(ElementName = "Message")]
        public string Message { get; set; }
        [XmlElement(ElementName = "ID")]
        public int ID { get; set; }
    }
}
