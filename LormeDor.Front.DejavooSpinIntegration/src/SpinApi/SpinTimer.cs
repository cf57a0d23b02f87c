/*
 * Finds closed orders that carry a tip donation, walks them in batches of ten and logs each batch.
 * It remembers the last order number seen, so later calls without checkAllOrders skip orders
 * already handled. SetTimer also starts a repeating five-minute timer bound to OnTimedEvent and
 * caches the SpinClient singleton. The static fields are shared by every caller.
 */
using LormeDor.Front.DejavooSpinIntegration.Exceptions;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Timers;
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi
{
    public static class SpinTimer
    {
        private static System.Timers.Timer _timer;

        private static SpinClient _spinClient;

        /// <summary>
        /// Watermark for CheckOrders: only orders with a larger Number are picked unless
        /// checkAllOrders is true. It starts at 0 and is updated only when at least one order
        /// matched.
        /// </summary>
        private static int _lastCheckedOrderNumber;


        public static void SetTimer()
        {
            PluginContext.Log.Info("Set SPIn timer");
            _spinClient = SpinClient.GetInstance();
            // 5 * 60 * 1000 = 300000 ms, so with AutoReset the Elapsed event fires every five
            // minutes until the timer is stopped.
            _timer = new System.Timers.Timer(5 * 60 * 1000);

            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        public static void CheckOrders(bool checkAllOrders = false, string terminalId = "",
            string authKey = "")
        {
            PluginContext.Log.Info($"Request to TRL (CheckQueue)");
            // An order qualifies when it is Closed, is newer than the watermark or checkAllOrders
            // is set, and has a donation whose type Id equals the plugin's tips payment type.
            List<int> closedOrderNumbers = PluginContext.Operations.GetOrders()
                .Where(x =>
                    x.Status == OrderStatus.Closed)
                .Where(x => (checkAllOrders
                            || x.Number > _lastCheckedOrderNumber)
                            && x.Donations != null
                            && x.Donations.Count > 0
                            && x.Donations.Any(y => y.Type.Id == SpinIntegrationPlugin.TipsPaymentType.Id))
                .Select(x => x.Number)
                .ToList();
            int settings_amountTransactionsInRequest = 10;

            if (closedOrderNumbers == null || closedOrderNumbers.Count <= 0)
            {
                return;
            }
            int passed = 0;
            // Ceiling division: 23 orders give 23 / 10 = 2, and since 23 > 20 the count becomes 3
            // batches.
            int maximumRequests = closedOrderNumbers.Count / settings_amountTransactionsInRequest;
            if (closedOrderNumbers.Count > maximumRequests * settings_amountTransactionsInRequest)
            {
                maximumRequests++;
            }
            for(int i=1; i <= maximumRequests; i++)
            {
                int amountToSent = settings_amountTransactionsInRequest;
                if (i == maximumRequests)
                {
                    // The last batch holds the remainder, for example 23 - (3 - 1) * 10 = 3; when
                    // the count is an exact multiple, such as 20 orders, it stays at 10.
                    if (closedOrderNumbers.Count < maximumRequests * settings_amountTransactionsInRequest)
                    {
                        amountToSent = closedOrderNumbers.Count - (maximumRequests - 1) * settings_amountTransactionsInRequest;
                    }
                    else
                    {
                        amountToSent = settings_amountTransactionsInRequest;
                    }
                }
                PluginContext.Log.Info($"Sending {amountToSent} products.");
                var subList_closedNumbersForRequest = closedOrderNumbers.Skip(passed).Take(amountToSent).ToList();
                PluginContext.Log.Info($"closedOrderNumbersToSent: {JsonConvert.SerializeObject(subList_closedNumbersForRequest)}");
                passed += amountToSent;
            }
            // Set to the number of the final order in the list, in the order GetOrders returned
            // them.
            _lastCheckedOrderNumber = closedOrderNumbers.Last();

            PluginContext.Log.Info($"Last Checked Order Number {_lastCheckedOrderNumber}.");
        }

        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {

        }
    }
}
