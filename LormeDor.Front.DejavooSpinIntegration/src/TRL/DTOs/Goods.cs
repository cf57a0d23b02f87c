/*
 * Builds the XML Goods element from an order's root items. Each product, compound or service item
 * becomes an Item, any other item kind is logged and left out, and Count is the number of Items
 * actually added.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    [XmlRoot(ElementName = "Goods")]
    public class Goods
    {
        [XmlElement(ElementName = "Item")]
        public List<Item> Items { get; set; }
        [XmlAttribute(AttributeName = "count")]
        public int Count { get; set; }

        public Goods()
        {
        }

        public Goods(IReadOnlyList<IOrderRootItem> items)
        {
            Items=new List<Item>();
            // A null items list throws here, outside the per-item try.
            foreach (var item in items)
            {
                // A failure while converting one item is logged as a warning and drops only that
                // item, so the rest still reach the list.
                try
                {
                    if (item is IOrderProductItem iOrderProductItem)
                    {
                        Items.Add(new Item(iOrderProductItem));
                    }
                    else if (item is IOrderCompoundItem iOrderCompoundItem)
                    {
                        Items.Add(new Item(iOrderCompoundItem));
                    }
                    else if (item is IOrderServiceItem iOrderServiceItem)
                    {
                        Items.Add(new Item(iOrderServiceItem));
                    }
                    else
                    {
                        PluginContext.Log.Warn($"Unknow type ({item.GetType()}) for {item.Id}({item})");
                    }
                }
                catch(Exception e)
                {
                    PluginContext.Log.Warn($"{e}");
                }
            }

            // Set after the loop so it equals Items.Count: 5 items, of which one has an unknown
            // kind and one fails, give 3.
            Count = Items.Count;
        }
    }
}
