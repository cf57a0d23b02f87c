/*
 * Builds the XML list of invoices that still have a balance. InvocesToSent keeps only orders with
 * an unpaid balance and turns each one into an Invoice, with the amount in hundredths and a type
 * taken from the order status. It wraps them in an InvoiceList with a title and count, and sets
 * PaymentType to Restaurant and TransType to Select.
 */
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    [XmlRoot(ElementName = "Invoice")]
    public class Invoice
    {
        [XmlAttribute(AttributeName = "id")]
        public int Id { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "amount")]
        public int Amount { get; set; }
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }

        public Invoice()
        {
        }

        public Invoice(int id, string name, decimal sum, OrderStatus status)
        {
            Id = id;
            Name = name;
            // The cast truncates toward zero: a sum of 12.345 gives 1234, and 12.00 gives 1200.
            Amount = (int)(sum * 100);
            // New and Bill map to open and Closed maps to closed. Deleted and any other status
            // leave Type null, and XmlSerializer then writes no type attribute.
            switch (status)
            {
                case OrderStatus.New:
                case OrderStatus.Bill:
                    Type = "open";
                    break;
                case OrderStatus.Closed:
                    Type = "closed";
                    break;
                case OrderStatus.Deleted:
                default:
                    Type = null;
                    break;
            }
        }
    }

    [XmlRoot(ElementName = "InvoiceList")]
    public class InvoiceList
    {
        [XmlElement(ElementName = "Invoice")]
        public List<Invoice> Invoice { get; set; }
        [XmlAttribute(AttributeName = "title")]
        public string Title { get; set; }
        [XmlAttribute(AttributeName = "count")]
        public int Count { get; set; }

        public InvoiceList()
        {
        }

        public InvoiceList(List<Invoice> invoices, string title)
        {
            Invoice = invoices;
            // Passing a null list makes Count throw here.
            Count = Invoice.Count();
            Title = title;
        }
    }

    [XmlRoot(ElementName = "request")]
    public class InvocesToSent
    {
        [XmlElement(ElementName = "RegisterId")]
        public string RegisterId { get; set; }
        [XmlElement(ElementName = "AuthKey")]
        public string AuthKey { get; set; }
        [XmlElement(ElementName = "InvoiceList")]
        public InvoiceList InvoiceList { get; set; }
        [XmlElement(ElementName = "PaymentType")]
        public string PaymentType { get; set; }
        [XmlElement(ElementName = "TransType")]
        public string TransType { get; set; }


        public InvocesToSent()
        {
        }

        public InvocesToSent(string registerId, string authKey, string invocesTitle, IReadOnlyList<IOrder> orders)
        {
            RegisterId = registerId;
            AuthKey = authKey;
            List<Invoice> invoices = new List<Invoice>();
            foreach (var order in orders)
            {
                // Keeps only orders with something left to pay: ResultSum 50 with 50 paid is
                // skipped, and 50 with 20 paid is kept. The invoice amount is still the full
                // ResultSum, not the remaining 30.
                if (order.ResultSum > order.ProcessedPaymentsSum)
                {
                    // A delivery order whose order type name contains "delivery" in any case reads
                    // "Delivery  #15" (two spaces). Other delivery orders read "Pickup #15", and
                    // table orders read "Table  #15".
                    string name = (order is IDeliveryOrder ? (order.OrderType.Name.ToLower().Contains("delivery") ? "Delivery " : "Pickup") : "Table ") + $" #{order.Number}";
                    invoices.Add(new Invoice(order.Number, name, order.ResultSum, order.Status));
                }
            }
            InvoiceList = new InvoiceList(invoices, invocesTitle);
            PaymentType = "Restaurant";
            TransType = "Select";
        }
    }
}
