// Stand-in for the Front host program: the host's in-memory data (orders, payments, donations,
// payment and donation types) behind the plug-in API's interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    public class HostData
    {
        public string TerminalName { get; set; }
        public List<string> Pins { get; set; } = new List<string>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<DonationTypeData> DonationTypes { get; set; } = new List<DonationTypeData>();
    }

    public class DonationTypeData
    {
        public string Name { get; set; }
        public List<string> PaymentTypes { get; set; } = new List<string>();
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>The plug-in payment system that processes this type; none for cash.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class DonationType : IDonationType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public IReadOnlyList<IPaymentType> PaymentTypes { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public class NamedItem : IProduct, IOrderType, ITerminal, IUser, ICredentials
    {
        public string Name { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public IOrderType OrderType { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public decimal ResultSum => ProductItems.Sum(i => i.ResultSum);
        public decimal ProcessedPaymentsSum => Payments.Sum(p => p.Sum);
        public List<ProductItem> ProductItems { get; } = new List<ProductItem>();
        public IReadOnlyList<IOrderRootItem> Items => ProductItems;
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems;
        public List<PaymentItem> DonationItems { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Donations => DonationItems;
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DateTime ExpectedDeliverTime { get; set; } = DateTime.Now;
        public DateTime? ActualDeliverTime { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.SENT;
    }
}
