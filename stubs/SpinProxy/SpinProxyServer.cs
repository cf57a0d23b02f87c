// Stand-in for the SPIn proxy and the card terminal behind it. It answers the plug-in's terminal
// status requests and XML transaction requests from its own state: the terminals it was started
// with, each with an open batch of sales. The customer's card limit, the tip the customer enters,
// the time the customer takes and the invoice the customer picks are start options.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SpinProxy
{
    public class Options
    {
        public int Port { get; set; } = 18090;
        public List<string> Terminals { get; set; } = new List<string> { "T100", "T200", "T201" };
        /// <summary>What the customer's card approves at most; null: no limit.</summary>
        public decimal? CardLimit { get; set; }
        public decimal Tip { get; set; }
        /// <summary>Seconds the customer takes before a sale is answered.</summary>
        public int SaleDelay { get; set; }
        /// <summary>The invoice the customer picks from a list; null: the first listed.</summary>
        public int? PickInvoice { get; set; }
    }

    public class Sale
    {
        public string RefId, RegisterId, InvNum, AuthCode;
        public int TransNum, BatchNum;
        public decimal Amount, Tip;
        public bool Voided, Done;
    }

    public class SpinProxyServer : IDisposable
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly Options options;
        private readonly HttpListener listener = new HttpListener();
        private readonly TextWriter log;
        private readonly object sync = new object();
        private readonly Dictionary<string, Sale> sales = new Dictionary<string, Sale>();
        private readonly Dictionary<string, int> batchNumbers = new Dictionary<string, int>();
        private int lastTransNum;

        public IReadOnlyList<Sale> Sales
        {
            get { lock (sync) return sales.Values.ToList(); }
        }

        public SpinProxyServer(Options options, TextWriter log)
        {
            this.options = options;
            this.log = log;
            listener.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Serve(context));
                }
            });
            log.WriteLine($"SPIn stand-in on port {options.Port}, terminals {string.Join(",", options.Terminals)}");
        }

        public void Dispose() => listener.Close();

        private void Serve(HttpListenerContext context)
        {
            string answer;
            try
            {
                if (context.Request.HttpMethod == "GET")
                {
                    var registerId = context.Request.QueryString["RegisterId"];
                    answer = options.Terminals.Contains(registerId) ? "Online" : "Offline";
                    log.WriteLine($"GET status {registerId}: {answer}");
                }
                else
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        body = reader.ReadToEnd();
                    log.WriteLine($"POST {body}");
                    answer = Answer(XElement.Parse(body));
                    log.WriteLine($"  -> {answer}");
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                log.WriteLine($"  request dropped: {e.Message}");
            }
        }

        private string Answer(XElement request)
        {
            string Field(string name) => request.Element(name)?.Value;
            decimal Money(string name) => decimal.Parse(Field(name) ?? "0", Inv);
            var registerId = Field("RegisterId");
            var refId = Field("RefId");
            var transType = Field("TransType");
            switch (transType)
            {
                case "Sale": return AnswerSale(registerId, refId, Field("InvNum"), Money("Amount"));
                case "Settle": return AnswerSettle(registerId, refId);
                case "Select": return AnswerSelect(registerId, request.Element("InvoiceList"));
                case "Pay": return AnswerPay(registerId, request.Element("InvoiceData"));
            }
            Sale sale;
            lock (sync)
                sales.TryGetValue(refId ?? "", out sale);
            if (sale == null)
                return Response(refId, registerId, "1", "Not found", "", null, "");
            if (!sale.Done)
                return Response(refId, registerId, "2", "Busy", "Terminal%20in%20use", null, "");
            if (transType == "Void")
                sale.Voided = true;
            else if (transType == "TipAdjust")
                sale.Tip += Money("Tip");
            return SaleResponse(sale, transType);
        }

        private string AnswerSale(string registerId, string refId, string invNum, decimal amount)
        {
            var limit = options.CardLimit ?? amount;
            var sale = new Sale
            {
                RefId = refId,
                RegisterId = registerId,
                InvNum = invNum,
                Amount = Math.Min(amount, limit),
                Tip = options.Tip,
                AuthCode = new Random().Next(100000, 999999).ToString(Inv)
            };
            if (limit <= 0)
                return Response(refId, registerId, "1", "Declined", "DECLINED", "Sale", "");
            lock (sync)
            {
                sale.TransNum = ++lastTransNum;
                sale.BatchNum = BatchNumber(registerId);
                sales[refId] = sale;
            }
            // The customer's time at the terminal is a fixed sleep of SaleDelay seconds. A real
            // sale waits until a card is presented. Done is set only after the sleep, so a Status
            // request for this RefId gets Busy until then.
            Thread.Sleep(options.SaleDelay * 1000);
            sale.Done = true;
            return SaleResponse(sale, "Sale", sale.Amount < amount ? "PARTIAL%20APPROVAL" : "APPROVAL");
        }

        private string AnswerSettle(string registerId, string refId)
        {
            List<Sale> batch;
            int batchNum;
            lock (sync)
            {
                batchNum = BatchNumber(registerId);
                batch = sales.Values.Where(s => s.RegisterId == registerId && s.BatchNum == batchNum && s.Done && !s.Voided).ToList();
                batchNumbers[registerId] = batchNum + 1;
            }
            var ext = $"TotalAmt={batch.Sum(s => s.Amount + s.Tip).ToString("0.00", Inv)},TipAmt={batch.Sum(s => s.Tip).ToString("0.00", Inv)},Count={batch.Count},BatchNum={batchNum}";
            return Response(refId, registerId, "0", "Approved", "Batch%20closed", "Settle", ext);
        }

        /// <summary>The customer picks an invoice from the list; an empty list is canceled.</summary>
        private string AnswerSelect(string registerId, XElement invoiceList)
        {
            var ids = invoiceList.Elements("Invoice").Select(i => (int)i.Attribute("id")).ToList();
            var answer = new XElement("response", new XElement("RegisterId", registerId));
            if (ids.Count == 0)
                answer.Add(new XElement("Message", "Canceled"));
            else
                answer.Add(new XElement("Message", "Selected"), new XElement("ID", ids.Contains(options.PickInvoice ?? -1) ? options.PickInvoice : ids[0]));
            return answer.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Charges the invoice's unpaid amount (sent in cents) plus the customer's tip.</summary>
        private string AnswerPay(string registerId, XElement invoice)
        {
            var sale = new Sale
            {
                RefId = Guid.NewGuid().ToString(),
                RegisterId = registerId,
                InvNum = (string)invoice.Attribute("id"),
                Amount = ((int)invoice.Element("TotalAmount") - (int)invoice.Element("AmountPaid")) / 100m,
                Tip = options.Tip,
                AuthCode = new Random().Next(100000, 999999).ToString(Inv),
                Done = true
            };
            lock (sync)
            {
                sale.TransNum = ++lastTransNum;
                sale.BatchNum = BatchNumber(registerId);
                sales[sale.RefId] = sale;
            }
            return SaleResponse(sale, "Sale");
        }

        private int BatchNumber(string registerId) => batchNumbers.TryGetValue(registerId, out var n) ? n : batchNumbers[registerId] = 1;

        private string SaleResponse(Sale s, string transType, string respMsg = "APPROVAL")
        {
            // Every answer reports the same card: last four digits 4242, VISA, read by chip. A
            // real terminal reports the card that was actually presented.
            var ext = $"Amount={s.Amount.ToString("0.00", Inv)},Tip={s.Tip.ToString("0.00", Inv)},TotalAmt={(s.Amount + s.Tip).ToString("0.00", Inv)}," +
                      $"AcntLast4=4242,BatchNum={s.BatchNum},CardType=VISA,EntryType=Chip";
            return Response(s.RefId, s.RegisterId, "0", "Approved", respMsg, transType, ext, s);
        }

        private static string Response(string refId, string registerId, string resultCode, string message, string respMsg, string transType, string extData, Sale sale = null)
            => new XElement("xmp", new XElement("response",
                new XElement("RefId", refId),
                new XElement("RegisterId", registerId),
                new XElement("TransNum", sale?.TransNum),
                new XElement("InvNum", sale?.InvNum),
                new XElement("ResultCode", resultCode),
                new XElement("Message", message),
                new XElement("RespMSG", respMsg),
                new XElement("AuthCode", sale?.AuthCode),
                new XElement("TransType", transType),
                new XElement("ExtData", extData))).ToString(SaveOptions.DisableFormatting);
    }
}
