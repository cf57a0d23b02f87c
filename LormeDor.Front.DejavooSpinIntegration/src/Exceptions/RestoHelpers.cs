/*
 * Looks up a front order by a nullable id without letting lookup failures escape.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.DejavooSpinIntegration.Exceptions
{
    public static class RestoHelpers
    {
        /// <summary>
        /// Returns false with order left null for a missing or empty id, an unknown order, or any
        /// exception from the lookup, which is logged.
        /// </summary>
        public static bool TryGetOrderById(Guid? id, out IOrder order)
        {
            order = null;

            try
            {
                if (!id.HasValue || Guid.Empty.Equals(id))
                    return false;

                order = PluginContext.Operations.TryGetOrderById(id.Value);
                if (order == null)
                    return false;

                return true;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
                return false;
            }
        }
    }
}
