/*
 * XML invoice for one order, filled by the constructor from that order. It holds the paid and
 * total sums in hundredths, the order's items as Goods, the order Number as id, and a display name
 * that depends on the order kind.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    [XmlRoot(ElementName = "InvoiceData")]
    public class InvoiceData
    {
        [XmlElement(ElementName = "AmountPaid")]
        public int AmountPaid { get; set; }
        [XmlElement(ElementName = "TotalAmount")]
        public int TotalAmount { get; set; }
        [XmlElement(ElementName = "Goods")]
        public Goods Goods { get; set; }
        [XmlAttribute(AttributeName = "id")]
        public int Id { get; set; }
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        public InvoiceData()
        {
        }

        public InvoiceData(IOrder order)
        {
            // Both casts truncate: a paid sum of 19.999 becomes 1999, and a total of 25.50 becomes
            // 2550.
            AmountPaid = (int)(order.ProcessedPaymentsSum * 100);
            TotalAmount = (int)(order.ResultSum * 100);
            Goods = new Goods(order.Items);
            Id = order.Number;
            // Same naming as in InvocesToSent; for example, table order 7 reads "Table  #7".
            Name = (order is IDeliveryOrder?(  order.OrderType.Name.ToLower().Contains("delivery")?"Delivery ":  "Pickup"):"Table ") + $" #{order.Number}";
        }
    }
}
