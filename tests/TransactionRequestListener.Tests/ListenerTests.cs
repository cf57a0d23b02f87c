/*
 * Tests the TransactionRequestListener web app in process. Program.CreateApp is started on port
 * 18192 with a per-test cache file, no log file and a first terminal whose Url is the Receiver.
 * Receiver is an HttpListener that queues each posted path and body, so tests can see what the
 * listener relayed, and a one-second TryTake that finds nothing shows that nothing was. Register
 * T200 is relayed and T999 is not. The cache tests show that relays which cannot be delivered are
 * kept in the JSON cache file, then resent on CheckQueue or at start and removed once delivered.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransactionRequestListener.Tests
{
    /// <summary>Stands for the plug-in's endpoint: keeps each body posted to trl/update.</summary>
    public sealed class Receiver : IDisposable
    {
        /// <summary>
        /// Same address that is passed to the listener as the terminal Url, so relays land here.
        /// </summary>
        public const string Url = "http://127.0.0.1:18191/";
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Each item is the request path, a space, then the body, e.g. "/trl/update {...}".
        /// </summary>
        public BlockingCollection<string> Bodies { get; } = new BlockingCollection<string>();

        public Receiver()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // Loops until Dispose closes the listener, at which point the pending GetContextAsync
            // throws and ends the task.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        Bodies.Add(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    // Closing without setting a status answers 200 with an empty body.
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Waits up to 10 seconds for the next relay and returns null if none arrives.
        /// </summary>
        public string Next() => Bodies.TryTake(out var body, TimeSpan.FromSeconds(10)) ? body : null;

        public void Dispose() => listener.Close();
    }

    public class ListenerTests : IDisposable
    {
        private const string Base = "http://127.0.0.1:18192/api/TerminalRequest/";
        /// <summary>
        /// GetTempFileName creates the file; the constructor deletes it so the listener starts with
        /// no cache.
        /// </summary>
        private readonly string cacheFile = Path.GetTempFileName();
        private readonly HttpClient http = new HttpClient();
        private WebApplication app;

        private void StartListener()
        {
            // --Terminals:0:Url overrides the Url of the first terminal entry so relays go to the
            // Receiver.
            app = Program.CreateApp(new[] { "--urls", "http://127.0.0.1:18192", "--CacheFile", cacheFile, "--LogFile", "", "--Terminals:0:Url", Receiver.Url });
            // Blocks until the app is listening, so posts made right after succeed.
            app.StartAsync().GetAwaiter().GetResult();
        }

        public ListenerTests()
        {
            File.Delete(cacheFile);
        }

        public void Dispose()
        {
            // app is still null in tests that never started the listener.
            app?.StopAsync().GetAwaiter().GetResult();
            File.Delete(cacheFile);
        }

        private int Post(string action, string json)
            => (int)http.PostAsync(Base + action, new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult().StatusCode;

        private int Get(string action) => (int)http.GetAsync(Base + action).GetAwaiter().GetResult().StatusCode;

        [Fact]
        public void RequestTransactionIsRelayedForAKnownTerminal()
        {
            using var receiver = new Receiver();
            StartListener();

            // With get_list true and a known register, the listener answers 200 and relays a
            // RequestTransaction envelope asking for "all" and carrying the AuthKey.
            Assert.Equal(200, Post("RequestTransaction", "{\"RegisterId\":\"T200\",\"AuthKey\":\"AK9\",\"get_list\":true}"));

            var body = receiver.Next();
            Assert.StartsWith("/trl/update ", body);
            Assert.Contains("\"Type\":\"RequestTransaction\"", body);
            Assert.Contains("\"Request\":\"all\"", body);
            Assert.Contains("\"AuthKey\":\"AK9\"", body);
        }

        [Theory]
        [InlineData("{\"RegisterId\":\"T200\",\"get_list\":false}")]
        [InlineData("{\"RegisterId\":\"T999\",\"get_list\":true}")]
        public void RequestTransactionIsOnlyLoggedOtherwise(string json)
        {
            using var receiver = new Receiver();
            StartListener();

            Assert.Equal(200, Post("RequestTransaction", json));
            // get_list false or an unknown register still gets 200 but is only logged, so nothing
            // arrives within a second.
            Assert.False(receiver.Bodies.TryTake(out _, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void InvoiceDataIsRelayedWithTheTerminalSettings()
        {
            using var receiver = new Receiver();
            StartListener();

            Assert.Equal(200, Post("InvoiceData", "{\"RegId\":\"T200\",\"RefId\":\"r1\",\"Status\":\"Ok\",\"Trans\":[{\"RefId\":\"t1\",\"Amount\":\"1000\",\"Tip\":\"0\"}]}"));
            // An unknown RegId is refused with 400 and not relayed, as the last check below shows.
            Assert.Equal(400, Post("InvoiceData", "{\"RegId\":\"T999\",\"RefId\":\"r2\"}"));

            var body = receiver.Next();
            Assert.Contains("\"Type\":\"InvoiceData\"", body);
            // The relay adds the terminal's settings, such as its payment type name.
            Assert.Contains("\"PaymentTypeName\":\"Dejavoo SpinTRL\"", body);
            Assert.Contains("\"RefId\":\"r1\"", body);
            Assert.False(receiver.Bodies.TryTake(out _, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void SuccessfulTransactionDataWithAnOrderNumberIsRelayed()
        {
            using var receiver = new Receiver();
            StartListener();

            // Status "Success" with the order number in the second name/value pair gets 202 and is
            // relayed.
            Assert.Equal(202, Post("TransactionData", "{\"TPN\":\"T200\",\"Status\":\"Success\",\"N2\":\"Order Number\",\"V2\":\"5\",\"Amount\":1000}"));

            var body = receiver.Next();
            Assert.Contains("\"Type\":\"TransactionData\"", body);
            Assert.Contains("\"V2\":\"5\"", body);
        }

        [Theory]
        [InlineData("{\"TPN\":\"T999\",\"Status\":1,\"N1\":\"order number\",\"V1\":\"5\"}")]
        [InlineData("{\"TPN\":\"T200\",\"Status\":2,\"N1\":\"order number\",\"V1\":\"5\"}")]
        [InlineData("{\"TPN\":\"T200\",\"Status\":1,\"N1\":\"order number\",\"V1\":\"five\"}")]
        [InlineData("{\"TPN\":\"T200\",\"Status\":1,\"N3\":\"order number\",\"V3\":\"0\"}")]
        [InlineData("{\"TPN\":\"T200\",\"Status\":1,\"N1\":\"table\",\"V1\":\"5\"}")]
        public void FilteredTransactionDataIsNotRelayed(string json)
        {
            using var receiver = new Receiver();
            StartListener();

            // Each case fails one filter: unknown TPN, status 2, a non-numeric value, order number
            // 0, or a field name other than order number; all get 200 and none is relayed.
            Assert.Equal(200, Post("TransactionData", json));
            Assert.False(receiver.Bodies.TryTake(out _, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void CheckQueueResendsWhatTheDownReceiverMissed()
        {
            // No Receiver is running yet, so the relay fails and stays in the cache.
            StartListener();
            Assert.Equal(200, Get("Ping"));
            Assert.Equal(200, Post("InvoiceData", "{\"RegId\":\"T200\",\"RefId\":\"missed\"}"));
            // Gives the failed relay time to reach the cache file.
            System.Threading.Thread.Sleep(1000);
            Assert.Contains("missed", File.ReadAllText(cacheFile));

            using var receiver = new Receiver();
            // CheckQueue resends cached relays to the now running Receiver and drops each
            // delivered one from the file.
            Assert.Equal(200, Get("CheckQueue"));

            Assert.Contains("\"RefId\":\"missed\"", receiver.Next());
            Assert.DoesNotContain("missed", File.ReadAllText(cacheFile));
        }

        [Fact]
        public void StartResendsWhatAnEarlierRunLeft()
        {
            // Seeds the cache in the listener's format: a JSON object keyed by a GUID whose entry
            // holds the TerminalURL and the relayed body as an escaped ObjectJson string.
            File.WriteAllText(cacheFile, "{\"" + Guid.NewGuid() + "\":{\"TerminalURL\":\"" + Receiver.Url + "\",\"ObjectJson\":\"{\\\"Type\\\":\\\"left\\\"}\"}}");
            using var receiver = new Receiver();

            StartListener();

            Assert.Contains("\"Type\":\"left\"", receiver.Next());
            // After the resend, the cache is an empty JSON object.
            Assert.Equal("{}", File.ReadAllText(cacheFile));
        }
    }
}
