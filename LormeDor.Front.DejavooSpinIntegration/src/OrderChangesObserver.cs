/*
 * Watches change events for one order and raises TipsSumChanged with the change in its tips
 * donations once the order is closed. The baseline is the tips donation sum at construction, and
 * each reported change moves the baseline to the new total.
 */
using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.DejavooSpinIntegration
{
    public class OrderChangesObserver : IObserver<EntityChangedEventArgs<IOrder>>
    {
        private decimal previousTipsSum;
        private readonly Guid orderId;

        public event Action<Guid, decimal> TipsSumChanged;

        public OrderChangesObserver(Guid orderId)
        {
            this.orderId = orderId;
            this.previousTipsSum = OrderHelper
                .GetDonations(orderId)
                .Sum(d => d.Sum);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }

        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            var order = value.Entity;

            // Events for other orders, and orders with no tips donation, are ignored and leave the
            // baseline unchanged.
            if (order.Id != orderId || !OrderHelper.GetDonations(order.Id).Any())
            {
                return;
            }

            // While the order is still open nothing is reported yet; tips added meanwhile are
            // reported with the first change after it closes.
            if (order.Status != OrderStatus.Closed)
                return;

            decimal donationsSum = OrderHelper
                .GetDonations(order.Id)
                .Sum(d => d.Sum);

            if (donationsSum != previousTipsSum)
            {
                // The difference is reported, not the total. With a baseline of 5 and a new sum of
                // 8, 3 is raised and the baseline becomes 8. A drop gives a negative amount.
                decimal tipsAmount = donationsSum - previousTipsSum;
                PluginContext.Log.Info($"Tips submitted on payment screen: {tipsAmount}");
                OnTipsSumChanged(tipsAmount);
                previousTipsSum = donationsSum;
            }
        }

        private void OnTipsSumChanged(decimal tipsAmount)
        {
            // Passes the watched order's id. If nothing is subscribed, nothing happens.
            TipsSumChanged?.Invoke(orderId, tipsAmount);
        }
    }
}
