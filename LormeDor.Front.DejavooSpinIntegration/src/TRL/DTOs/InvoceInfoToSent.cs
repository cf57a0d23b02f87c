/*
 * XML request that carries one order's full invoice for payment. The constructor stamps the
 * register and key, uses the order's Id as RefId, builds InvoiceData from the order, and fixes
 * PaymentType to Restaurant and TransType to Pay.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    [XmlRoot(ElementName = "request")]
    public class InvoceInfoToSent
    {
        [XmlElement(ElementName = "RegisterId")]
        public string RegisterId { get; set; }
        [XmlElement(ElementName = "RefId")]
        public string RefId { get; set; }
        [XmlElement(ElementName = "AuthKey")]
        public string AuthKey { get; set; }
        [XmlElement(ElementName = "InvoiceData")]
        public InvoiceData InvoiceData { get; set; }
        [XmlElement(ElementName = "PaymentType")]
        public string PaymentType { get; set; }
        [XmlElement(ElementName = "TransType")]
        public string TransType { get; set; }
        
        public InvoceInfoToSent()
        {
        }

        public InvoceInfoToSent(string registerId, string authKey, IOrder order)
        {
            // RefId carries the order's Id as text, whereas the id attribute of InvoiceData
            // carries the order Number.
            RefId = order.Id.ToString();
            RegisterId = registerId;
            AuthKey = authKey;
            InvoiceData = new InvoiceData(order);
            PaymentType = "Restaurant";
            TransType = "Pay";
        }
    }
}
