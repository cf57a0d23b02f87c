/*
 * Converts one order item into an XML Item with a URL-encoded name, an amount in hundredths and an
 * integer quantity; Goods picks the constructor by item kind.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System.Xml.Serialization;
using System.Web;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    [XmlRoot(ElementName = "Item")]
    public class Item
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "amount")]
        public int Amount { get; set; }
        [XmlAttribute(AttributeName = "quantity")]
        public int Quantity { get; set; }

        public Item()
        {
        }

        public Item(IOrderProductItem product)
        {
            Name = HttpUtility.UrlEncode(product.Product.Name);
            Amount = (int)(product.ResultSum *100);
            // The cast truncates: an amount of 1.5 becomes 1.
            Quantity = (int)product.Amount;
        }

        public Item(IOrderCompoundItem product)
        {
            // Joins the primary and secondary product names with " & ", so Margherita and
            // Pepperoni encode to Margherita+%26+Pepperoni. A missing primary product leaves the
            // first part empty.
            Name = HttpUtility.UrlEncode((product.PrimaryComponent==null || product.PrimaryComponent.Product ==null? "": product.PrimaryComponent.Product.Name)+ (product.SecondaryComponent?.ToString() != null && product.SecondaryComponent.Product != null ? " & "+product.SecondaryComponent.Product.Name : ""));
            // Adds the sums of both halves: 7.50 and 8.25 give 1575.
            Amount = (int)((product.PrimaryComponent.ResultSum + (product.SecondaryComponent == null ? 0 : product.SecondaryComponent.ResultSum)) * 100);
            Quantity = (int)product.Amount;
        }

        public Item(IOrderServiceItem service)
        {
            Name = HttpUtility.UrlEncode(service.Service.Name);
            Amount = (int)(service.ResultSum * 100);
            // Services always report a quantity of 1.
            Quantity = 1;
        }
    }
}
