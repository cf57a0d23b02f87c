/*
 * Drives end-to-end flows of the plug-in's terminal-request mode with a host holding real orders,
 * an in-process SpinProxyServer that records sales and logs its XML traffic, and, in most tests,
 * the TransactionRequestListener app run as a separate dotnet process. Tests post terminal
 * callbacks (RequestTransaction, InvoiceData, TransactionData) to the listener, which relays them
 * to the plug-in, or post straight to the plug-in's own endpoint on port 18091. They then poll
 * with Wait until the order, the proxy's sales or the shared output show the effect. xUnit builds
 * a new instance per test, so the constructor starts proxy and host each time, and Dispose stops
 * them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using FrontHost;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using SpinProxy;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>
    /// TRL jobs with enabledTRL=true (this project's App.config): the SPIn proxy is played by the test,
    /// which calls TransactionRequestListener (started as its own process) or the plug-in's endpoint.
    /// </summary>
    public class TrlTests : IDisposable
    {
        /// <summary>
        /// Base of the listener's terminal-request routes; the action name is appended, as in Ping,
        /// RequestTransaction, InvoiceData and TransactionData.
        /// </summary>
        private const string Listener = "http://127.0.0.1:18092/api/TerminalRequest/";
        /// <summary>
        /// Receives the proxy's log through a synchronized wrapper, since the proxy can write from
        /// other threads while the test reads it.
        /// </summary>
        private readonly StringWriter spinLog = new StringWriter();
        /// <summary>
        /// Shared by the host's output and the plug-in's log, so assertions on errors, settlement
        /// messages and slip text all read this one buffer.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Filled from the listener's stdout by a callback on another thread, so every access locks
        /// on it.
        /// </summary>
        private readonly StringBuilder listenerOutput = new StringBuilder();
        private readonly HttpClient http = new HttpClient();
        private readonly SpinProxyServer spin;
        private readonly Host host;
        /// <summary>
        /// Set only by StartListener; tests that never start the listener leave it null, which
        /// Dispose allows for.
        /// </summary>
        private Process listener;

        public TrlTests()
        {
            // Tip = 2 adds a 2 dollar tip to each sale, which later shows up as the 2 dollar
            // donation and the 32 dollar void (30 plus 2).
            spin = new SpinProxyServer(new Options { Tip = 2 }, TextWriter.Synchronized(spinLog));
            spin.Start();
            // Tests rely on this fresh host numbering its orders 1, 2 and so on from the start.
            host = HostTests.NewHost(HostTests.Data(), output);
        }

        public void Dispose()
        {
            // The listener is killed only if it was started and is still running, so an exited
            // process does not make Dispose throw.
            spin.Dispose();
            if (listener != null && !listener.HasExited)
                listener.Kill();
        }

        private void StartListener()
        {
            // Climbs from the test output folder to the listener project's Debug build, so that
            // project must be built before these tests run.
            var dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../TransactionRequestListener/bin/Debug/net10.0"));
            // Runs the built dll through dotnet with a new temp cache file and an empty log file
            // path, redirecting stdout so listenerOutput can be checked.
            listener = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"TransactionRequestListener.dll --CacheFile {Path.GetTempFileName()} --LogFile \"\"")
                {
                    WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true
                }
            };
            // e.Data is null when the stream ends, which appends an empty line.
            listener.OutputDataReceived += (_, e) => { lock (listenerOutput) listenerOutput.AppendLine(e.Data); };
            listener.Start();
            // Asynchronous reading must begin after Start; from here on, lines arrive through
            // OutputDataReceived.
            listener.BeginOutputReadLine();
            // Polls Ping until it succeeds, treating connection errors as not ready yet; if the
            // listener is not up within 20 seconds the test fails.
            Assert.True(Wait(() => { try { return http.GetAsync(Listener + "Ping").Result.IsSuccessStatusCode; } catch (Exception) { return false; } }));
        }

        private static bool Wait(Func<bool> done, int seconds = 20)
        {
            // Checks done first, then sleeps 100 ms, seconds*10 times; the default 20 gives 200
            // tries, about 20 seconds plus the time done itself takes.
            for (var i = 0; i < seconds * 10; i++, Thread.Sleep(100))
                if (done())
                    return true;
            return false;
        }

        /// <summary>
        /// Blocks on the response and returns only its status code; the body is ignored.
        /// </summary>
        private int Post(string url, string json)
            => (int)http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result.StatusCode;

        /// <summary>
        /// Runs a host command and returns the last order in the host's list, which is the one the
        /// command appended.
        /// </summary>
        private Order Order(string command)
        {
            host.Execute(command);
            return host.Orders.Last();
        }

        /// <summary>The terminal asks for the invoices (through the listener) and the stand-in charges the picked one.</summary>
        private void Charge(string registerId)
        {
            // AuthKey is AK followed by the register id minus its first character, e.g. T200 gives
            // AK200, which the return test later finds in the void request.
            Post(Listener + "RequestTransaction", $"{{\"RegisterId\":\"{registerId}\",\"AuthKey\":\"AK{registerId.Substring(1)}\",\"get_list\":true}}");
            // Returns as soon as the proxy holds any sale, which is enough because each test
            // charges once.
            Assert.True(Wait(() => spin.Sales.Any()));
        }

        /// <summary>The SPIn proxy reports what the terminal charged for the order.</summary>
        private string InvoiceData(string registerId, Order order, string status = "Ok")
        {
            // Single throws if the proxy holds no sale, or more than one, for this order number.
            var sale = spin.Sales.Single(s => s.InvNum == order.Number.ToString());
            // Amounts go in cents with no decimals: a 30 dollar sale with a 2 dollar tip sends
            // Amount 3000 and Tip 200; the order's Id goes as the invoice RefId and the sale's own
            // RefId goes inside Trans.
            return $"{{\"RegId\":\"{registerId}\",\"RefId\":\"{order.Id}\",\"Status\":\"{status}\",\"Tpn\":\"{registerId}\",\"Trans\":[{{\"RefId\":\"{sale.RefId}\",\"PaymType\":\"Credit\",\"InvNum\":\"{order.Number}\"," +
                   $"\"Amount\":\"{sale.Amount * 100:0}\",\"Tip\":\"{sale.Tip * 100:0}\",\"BatchNum\":\"1\"}}]}}";
        }

        /// <summary>
        /// Status 1, with N1 naming the order number field and V1 holding it; Amount 1200 and
        /// TipAmount 100 are in cents, matching the 12 dollar order and the 1 dollar donation
        /// asserted later.
        /// </summary>
        private static string TransactionData(string orderNumber, DateTime time)
            => $"{{\"Id\":\"tx{orderNumber}\",\"TPN\":\"T200\",\"TerminalId\":\"T200\",\"Status\":1,\"N1\":\"Order number\",\"V1\":\"{orderNumber}\"," +
               $"\"Amount\":1200,\"TipAmount\":100,\"DateTime\":\"{time:yyyy-MM-ddTHH:mm:ss}\"}}";

        [Fact]
        public void RequestTransactionSendsThePickedInvoiceWithItsGoods()
        {
            StartListener();
            var order = Order("order table Soup 10 Steak 20");

            // The terminal asks for the invoice list, and the proxy picks one, charges it and logs
            // its goods in cents (Steak 20 is logged as 2000).
            Assert.Equal(200, Post(Listener + "RequestTransaction", "{\"RegisterId\":\"T200\",\"AuthKey\":\"AK200\",\"get_list\":true}"));

            Assert.True(Wait(() => spin.Sales.Any(s => s.InvNum == order.Number.ToString())));
            // Single also checks that only one sale was made; 30 is Soup 10 plus Steak 20.
            Assert.Equal(30m, spin.Sales.Single().Amount);
            Assert.Contains("<Item name=\"Steak\" amount=\"2000\" quantity=\"1\" />", spinLog.ToString());
        }

        [Fact]
        public void RequestTransactionListsTheTerminalsOrderType()
        {
            StartListener();
            Order("order table Soup 10");
            var delivery = Order("order delivery Pizza 12");

            // T201 lists delivery orders, so the table order is left out and only the delivery is
            // charged.
            Charge("T201");

            Assert.Contains("<InvoiceList title=\"Delivery orders\" count=\"1\"><Invoice id=\"2\"", spinLog.ToString());
            Assert.Equal(delivery.Number.ToString(), spin.Sales.Single().InvNum);
        }

        [Fact]
        public void InvoiceDataPaysAndClosesTheOrderAndZReportSettlesItsTerminal()
        {
            StartListener();
            var order = Order("order table Soup 10 Steak 20");
            Charge("T200");

            // The listener answers 200 and relays to the plug-in, which pays asynchronously, hence
            // the wait below.
            Assert.Equal(200, Post(Listener + "InvoiceData", InvoiceData("T200", order)));

            Assert.True(Wait(() => order.Status == OrderStatus.Closed));
            // The charge lands as a payment of the TRL type for 30, and the 2 dollar tip lands as
            // a donation.
            Assert.Equal(30m, order.PaymentItems.Single(p => p.Type.Name == "Dejavoo SpinTRL").Sum);
            Assert.Equal(2m, order.DonationItems.Single().Sum);

            // Opening a session and running the Z report makes the plug-in send a batch close for
            // T200 and report the settlement.
            host.Execute("session");
            host.Execute("zreport");
            Assert.Contains("<RegisterId>T200</RegisterId><Param>Close</Param>", spinLog.ToString());
            Assert.Contains("Batch settlement executed successfuly (T200)", output.ToString());
        }

        [Fact]
        public void TrlReturnVoidsWithTheStoredAuthKey()
        {
            StartListener();
            var order = Order("order table Soup 30");
            Charge("T200");
            Post(Listener + "InvoiceData", InvoiceData("T200", order));
            Assert.True(Wait(() => order.Status == OrderStatus.Closed));

            // Returning the closed order voids the card sale with the AuthKey stored at charge
            // time (AK200 for T200) and the full 32, sale plus tip.
            host.Execute($"return {order.Number}");

            Assert.Contains("<TransType>Void</TransType><AuthKey>AK200</AuthKey><RegisterId>T200</RegisterId><PaymentType>Credit</PaymentType><Amount>32</Amount>", spinLog.ToString());
            Assert.True(spin.Sales.Single().Voided);
        }

        [Fact]
        public void CanceledInvoiceDataChangesNothing()
        {
            StartListener();
            var order = Order("order table Soup 30");
            Charge("T200");

            // With status Cancel the plug-in only reports the cancel, and the order stays unpaid.
            Post(Listener + "InvoiceData", InvoiceData("T200", order, "Cancel"));

            Assert.True(Wait(() => output.ToString().Contains("Operationa canceled")));
            Assert.Empty(order.PaymentItems);
        }

        [Fact]
        public void InvoiceStatusCheckPaysDeliveryAndSetsItDelivered()
        {
            StartListener();
            // The cast throws unless the delivery command creates a DeliveryOrder.
            var order = (DeliveryOrder)Order("order delivery Pizza 12");
            Charge("T201");

            Post(Listener + "InvoiceData", InvoiceData("T201", order));

            Assert.True(Wait(() => order.Status == OrderStatus.Closed));
            Assert.Contains("<TPN>T201</TPN>", spinLog.ToString());
            Assert.Equal(DeliveryStatus.DELIVERED, order.DeliveryStatus);
            // Only the order's 12 dollars is paid.
            Assert.Equal(12m, order.PaymentItems.Single().Sum);

            // The stand-in's batch holds this sale with its 2 dollar tip; the cache must hold it without the tip.
            host.Execute("session");
            host.Execute("zreport");
            Assert.Contains("Batch settlement executed successfuly (T201)", output.ToString());
            Assert.DoesNotContain("SpinTerminal: T201", output.ToString());
        }

        [Fact]
        public void TransactionDataPaysTheOrderByNumberAndItsReturnNeedsNoVoid()
        {
            StartListener();
            // Settles what earlier tests left in the shared TRL cache.
            host.Execute("session");
            host.Execute("zreport");
            var order = Order("order table Pizza 12");

            // 202 means the transaction was accepted for relay; its time is one minute ahead so it
            // is not older than the order.
            Assert.Equal(202, Post(Listener + "TransactionData", TransactionData(order.Number.ToString(), DateTime.Now.AddMinutes(1))));

            Assert.True(Wait(() => order.Status == OrderStatus.Closed));
            // TipAmount 100 cents becomes a 1 dollar donation.
            Assert.Equal(1m, order.DonationItems.Single().Sum);
            host.Execute($"return {order.Number}");
            // This payment has no terminal sale behind it, so the return removes it without any
            // Void request reaching the proxy.
            Assert.Empty(order.PaymentItems);
            Assert.DoesNotContain("<TransType>Void</TransType>", spinLog.ToString());
            host.Execute("session");
            host.Execute("zreport");
            // The terminal's batch does not hold this payment, so the slip shows the cached 12 dollars against nothing.
            Assert.Matches(@"Amount from cache\s+USD \$12\.0\r?\n", output.ToString());
        }

        [Theory]
        [InlineData("x1", 1, "cannot parse string \"x1\" to order number")]
        [InlineData("99", 1, "cannot finde order by number")]
        [InlineData("2", 1, "the order is already closed")]
        [InlineData("1", -60, "transaction time is older than order creation time")]
        public void TransactionDataRefusals(string orderNumber, int minutes, string error)
        {
            // Order 1 stays open and order 2 is paid in cash, so the cases hit a parse failure, an
            // unknown number (99), a closed order (2), and a time an hour before creation on open
            // order 1.
            Order("order table Soup 10");
            var closed = Order("order table Tea 4");
            host.Execute($"pay {closed.Number} 4 Cash");
            // Built in the relay envelope the listener posts, so this test needs no listener
            // process.
            var request = "{\"Type\":\"TransactionData\",\"RegisterId\":\"T200\",\"Request\":{\"TransactionData\":" + TransactionData(orderNumber, DateTime.Now.AddMinutes(minutes)) +
                          ",\"TerminalAdditionalSettings\":{\"PaymentTypeName\":\"Dejavoo SpinTRL\",\"TipsTypeName\":\"Tips\",\"TipsPaymentTypeName\":\"Dejavoo Spin Tips\"}}}";

            Assert.Equal(200, Post("http://127.0.0.1:18091/trl/update", request));

            // Waits up to 5 seconds for the error line naming this transaction's id.
            Assert.True(Wait(() => output.ToString().Contains("[error] Dejavoo SPin: Transaction(tx" + orderNumber + ")"), 5));
            Assert.Contains(error, output.ToString());
            // Order 1 stays without payment whichever refusal fired.
            Assert.Empty(host.Orders[0].PaymentItems);
        }

        [Fact]
        public void PluginEndpointAnswersPingAndVersion()
        {
            // No listener is needed; the plug-in's own web server answers on 18091.
            Assert.Equal(200, (int)http.GetAsync("http://127.0.0.1:18091/get/ping").Result.StatusCode);
            Assert.Equal(200, (int)http.GetAsync("http://127.0.0.1:18091/get/version").Result.StatusCode);
        }

        [Fact]
        public void MenuButtonsCheckTheWebServers()
        {
            // Without the listener the check reports its URI as an error, while the plug-in's own
            // server passes.
            host.Execute("menu SPin: Check web-servers");
            Assert.Contains("[error] Dejavoo SPin: URI: http://127.0.0.1:18092/", output.ToString());
            Assert.DoesNotContain("Plugin web-server error", output.ToString());

            StartListener();
            // Clears the shared buffer so the second round's output is checked on its own.
            output.GetStringBuilder().Clear();
            host.Execute("menu SPin: Check web-servers");
            host.Execute("menu SPin: Check TRL queue");
            host.Execute("menu SPin: Start TRLService");

            Assert.DoesNotContain("[error]", output.ToString());
            // The TRL queue check must reach the listener, which logs the call on its stdout.
            Assert.True(Wait(() => { lock (listenerOutput) return listenerOutput.ToString().Contains("Request from iikoFront (CheckQueue)"); }));
        }
    }
}
