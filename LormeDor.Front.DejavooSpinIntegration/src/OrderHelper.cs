/*
 * Fetches an order by id and returns, as a new list, its donations whose payment type id matches
 * the plugin's tips payment type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;

namespace LormeDor.Front.DejavooSpinIntegration
{
    public static class OrderHelper
    {
        public static List<IPaymentItem> GetDonations(Guid orderId)
        {
            return PluginContext.Operations.GetOrderById(orderId).Donations
                .Where(d => d.Type.Id == SpinIntegrationPlugin.TipsPaymentType.Id)
                .ToList();
        }
    }
}
