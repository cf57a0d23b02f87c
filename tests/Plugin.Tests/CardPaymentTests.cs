using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using FrontHost;
using LormeDor.Front.DejavooSpinIntegration;
using LormeDor.Front.DejavooSpinIntegration.SpinApi;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using SpinProxy;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>Card jobs run from FrontHost commands against the SPIn stand-in that each test starts.</summary>
    public class CardPaymentTests : IDisposable
    {
        private readonly StringWriter spinLog = new StringWriter();
        private readonly StringWriter output = new StringWriter();
        private SpinProxyServer spin;

        private Host Start(Options options, string answers = "", HostData data = null)
        {
            spin = new SpinProxyServer(options, TextWriter.Synchronized(spinLog));
            spin.Start();
            return HostTests.NewHost(data ?? HostTests.Data(), output, answers);
        }

        public void Dispose() => spin?.Dispose();

        private static Order Run(Host host, params string[] commands)
        {
            foreach (var c in commands)
                host.Execute(c);
            // Last returns the newest order, which is the one that the test's own "order" command
            // opened.
            return host.Orders.Last();
        }

        [Fact]
        public void CardPaymentWithTipOnTerminal()
        {
            // The sale request carries 35.50, the sum of 10 and 25.50. The 2 the customer tips on
            // the terminal comes back as one donation item of 2.00, and the order closes.
            var order = Run(Start(new Options { Tip = 2 }), "order table Soup 10 Steak 25.50", "pay 1 35.50 Dejavoo Spin");

            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal(2.00m, Assert.Single(order.DonationItems).Sum);
            Assert.Contains("<Amount>35.50</Amount>", spinLog.ToString());
            Assert.Contains("TIP AMT:", LormeDor.Front.DejavooSpinIntegration.PrintHelpers.ChequesAdditionalInfo[order.Id].ToString());
        }

        [Fact]
        public void PartialApprovalIsVoidedAndFails()
        {
            var order = Run(Start(new Options { CardLimit = 20 }), "order table Soup 30", "pay 1 30 Dejavoo Spin");

            Assert.Empty(order.PaymentItems);
            Assert.Contains("[popup] Partial Approval", output.ToString());
            Assert.Contains("<TransType>Void</TransType>", spinLog.ToString());
            Assert.Contains("<Amount>20.00</Amount>", spinLog.ToString());
        }

        [Fact]
        public void SaleWithATipThatNoTipsTypeTakesIsVoided()
        {
            var data = HostTests.Data();
            data.DonationTypes.Clear();
            // With no donation types there is no tips type for the 2 tip. The approved sale is
            // therefore voided for its full 30 + 2 = 32.00, and the payment fails.
            var order = Run(Start(new Options { Tip = 2 }, data: data), "order table Soup 30", "pay 1 30 Dejavoo Spin");

            Assert.Empty(order.PaymentItems);
            Assert.Contains("<TransType>Void</TransType>", spinLog.ToString());
            Assert.Contains("<Amount>32.00</Amount>", spinLog.ToString());
            Assert.Contains("Payment failed: Cannot find tips type compatible with the order", output.ToString());
        }

        [Fact]
        public void ExtDataValueIsReadByItsWholeKey()
        {
            // "Tip" must match the whole key and return 2.00. A lookup by prefix would stop at
            // TipAmt first and return 1.50.
            Assert.Equal(2.00m, TransactionDataHelper.GetDecimalValueFromData("TipAmt=1.50,Tip=2.00", "Tip"));
        }

        [Fact]
        public void DeclinedSaleFailsWithExceptionCheque()
        {
            // A limit of 0 makes AnswerSale decline with ResultCode 1 and RespMSG DECLINED before
            // it records any sale. The error message quotes that code and that reason.
            var order = Run(Start(new Options { CardLimit = 0 }), "order table Soup 30", "pay 1 30 Dejavoo Spin");

            Assert.Empty(order.PaymentItems);
            Assert.Contains("Transaction Cancelled", output.ToString());
            Assert.Contains("Payment failed: Transaction cancelled. Code: '1'. Reason: 'DECLINED'", output.ToString());
        }

        [Fact]
        public void OfflineTerminalFailsAfterRetries()
        {
            var order = Run(Start(new Options { Terminals = new List<string> { "T200" } }, "cancel"), "order table Soup 30", "pay 1 30 Dejavoo Spin");

            Assert.Empty(order.PaymentItems);
            Assert.Contains("Terminal status: 'Offline'", output.ToString());
            Assert.Contains("[popup] Retries exceeded", output.ToString());
            Assert.DoesNotContain("<TransType>Sale</TransType>", spinLog.ToString());
        }

        [Fact]
        public void TimedOutSaleIsFoundByStatusPolling()
        {
            var order = Run(Start(new Options { SaleDelay = 14 }, "ok\nok\nok"), "order table Soup 30", "pay 1 30 Dejavoo Spin");

            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Contains("[popup] Retries exceeded", output.ToString());
            Assert.Contains("<TransType>Status</TransType>", spinLog.ToString());
        }

        [Fact]
        public void BillPrintsTheExtraInfoOnce()
        {
            var host = Start(new Options());
            // Two bills must both print, but the tip suggestions only once, ahead of the first
            // bill.
            Run(host, "order table Soup 30", "pay 1 30 Dejavoo Spin", "bill 1", "bill 1");

            var text = output.ToString();
            Assert.Equal(2, text.Split(new[] { "Bill, order #1" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(1, text.Split(new[] { "Tip Suggestions" }, StringSplitOptions.None).Length - 1);
            Assert.True(text.IndexOf("Tip Suggestions") < text.IndexOf("Bill, order #1"));
        }

        [Fact]
        public void ReturnVoidsPaymentWithTips()
        {
            // The return voids the sale together with the customer's 5 tip, so the void request
            // carries 30 + 5 = 35.00.
            var order = Run(Start(new Options { Tip = 5 }), "order table Soup 30", "pay 1 30 Dejavoo Spin", "return 1");

            Assert.Empty(order.PaymentItems);
            Assert.Contains("<TransType>Void</TransType>", spinLog.ToString());
            Assert.Contains("<Amount>35.00</Amount>", spinLog.ToString());
            Assert.Contains("Payment returned successfuly", output.ToString());
        }

        [Fact]
        public void ReturnWithoutCachedSaleFails()
        {
            // A Z-report runs between the payment and the return. After it, the payment item stays
            // on the order and the return fails with Not found.
            var order = Run(Start(new Options()), "session", "order table Soup 30", "pay 1 30 Dejavoo Spin", "zreport", "return 1");

            Assert.Single(order.PaymentItems);
            Assert.Contains("Return failed: Transaction cancelled. Not found", output.ToString());
        }

        [Fact]
        public void TipOnClosedOrderAdjustsTheSale()
        {
            Run(Start(new Options { Tip = 2 }), "order table Soup 30", "pay 1 30 Dejavoo Spin", "tip 1 3");

            Assert.Contains("<TransType>TipAdjust</TransType>", spinLog.ToString());
            Assert.Contains("<Tip>3.00</Tip>", spinLog.ToString());
            Assert.Contains("Tip added", output.ToString());
        }

        [Fact]
        public void TipOnAnOrderWithoutCardSaleIsReportedAfterTheRetries()
        {
            var host = Start(new Options());
            Run(host, "order table Soup 30", "pay 1 30 Cash");

            // A cash payment leaves no card sale to adjust. The command must still finish within
            // 30 seconds after its retries, report the error and send no TipAdjust.
            Assert.True(Task.Run(() => host.Execute("tip 1 3")).Wait(TimeSpan.FromSeconds(30)));
            Assert.Contains("Error raised while adding tip. Please delete last added tip and try again. Error: Transaction not found.", output.ToString());
            Assert.DoesNotContain("<TransType>TipAdjust</TransType>", spinLog.ToString());
        }

        [Fact]
        public void TipsAddedWhileTheOrderIsOpenAreReportedOnceItCloses()
        {
            var host = HostTests.NewHost(HostTests.Data(), output);
            var order = Run(host, "order table Soup 30");
            var observer = new OrderChangesObserver(order.Id);
            var reported = new List<decimal>();
            observer.TipsSumChanged += (id, tips) => reported.Add(tips);

            // The tip of 3 is added while the order is open, so the first OnNext must report
            // nothing. Only the change after the cash payment closes the order reports 3, and just
            // once.
            host.AddDonation(null, order, host.GetDonationTypesCompatibleWith(order).First(), SpinIntegrationPlugin.TipsPaymentType, sum: 3m);
            observer.OnNext(new EntityChangedEventArgs<IOrder>(order));
            Run(host, "pay 1 30 Cash");
            observer.OnNext(new EntityChangedEventArgs<IOrder>(order));

            Assert.Equal(new[] { 3m }, reported);
        }

        [Fact]
        public void ZReportSettlesOncePerSessionAndComparesSums()
        {
            var host = Start(new Options());
            // Settles whatever earlier tests left in the shared cache, so this test starts from an empty batch.
            Run(host, "session", "zreport", "session", "order table Soup 30", "pay 2 30 Dejavoo Spin", "zreport", "zreport");
            // Each <Param>Close</Param> is one settle request. The first session's Z-report
            // settles once, and of the second session's two Z-reports only the first settles, so
            // the count is 2.
            var settles = spinLog.ToString().Split(new[] { "<Param>Close</Param>" }, StringSplitOptions.None).Length - 1;
            Assert.Equal(2, settles);
            Assert.Contains("Sums match", output.ToString());
            Assert.Contains("completed earlier", output.ToString());

            // A sale that the plug-in did not make is in the terminal's batch but not in its cache.
            using (var client = new HttpClient())
                client.PostAsync("http://127.0.0.1:18090/spin/cgi.html", new StringContent(
                    "<request><RefId>other</RefId><TransType>Sale</TransType><RegisterId>T100</RegisterId><Amount>7</Amount></request>", Encoding.UTF8)).GetAwaiter().GetResult();
            // The 7 posted directly on T100 lands in the terminal's open batch but not in the
            // plug-in's cache. The next session's settlement therefore finds sums that differ.
            Run(host, "session", "zreport");
            Assert.Contains("Error checking amounts after batch settlement", output.ToString());
            Assert.Contains("Amount SPin report", output.ToString());
        }
    }
}
