// Stand-in for the Front host program: the host services that the plug-in reaches through
// PluginContext, kept in memory, and the typed commands that drive the plug-in as a cashier would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using LormeDor.Front.DejavooSpinIntegration;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class Host : IOperationService, INotificationService, IIntegrationService, IViewManager, IReceiptPrinter, ILog
    {
        private readonly HostData data;
        private readonly List<PaymentType> paymentTypes;
        private readonly List<DonationType> donationTypes;
        private readonly List<Order> orders = new List<Order>();
        private readonly Dictionary<string, IPaymentProcessor> paymentSystems = new Dictionary<string, IPaymentProcessor>();
        private readonly List<IChequeTaskProcessor> chequeTaskProcessors = new List<IChequeTaskProcessor>();
        private readonly Dictionary<string, Action<IViewManager>> menuButtons = new Dictionary<string, Action<IViewManager>>();
        private readonly Subject<(IReceiptPrinter printer, IViewManager viewManager)> cafeSessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly NamedItem cashier = new NamedItem { Name = "Cashier" };
        private readonly string dataDirectory;
        private readonly TextWriter log;

        public TextReader Input { get; set; }
        public TextWriter Output { get; set; }
        public SpinIntegrationPlugin Plugin { get; }
        public IReadOnlyDictionary<string, IPaymentProcessor> PaymentSystems => paymentSystems;
        public IReadOnlyList<IChequeTaskProcessor> ChequeTaskProcessors => chequeTaskProcessors;
        public IReadOnlyList<Order> Orders => orders;

        /// <summary>Sets PluginContext to this host and creates the plug-in, as the Front host does at start.</summary>
        public Host(HostData data, string dataDirectory, TextReader input, TextWriter output, TextWriter log)
        {
            this.data = data;
            this.dataDirectory = dataDirectory;
            Input = input;
            Output = output;
            this.log = log;
            paymentTypes = data.PaymentTypes;
            donationTypes = data.DonationTypes.Select(d => new DonationType
            {
                Name = d.Name,
                PaymentTypes = d.PaymentTypes.Select(n => paymentTypes.First(p => p.Name == n)).ToList()
            }).ToList();
            Directory.CreateDirectory(dataDirectory);

            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Log = this;
            Plugin = new SpinIntegrationPlugin();
        }

        public static HostData LoadData(string path) => JsonConvert.DeserializeObject<HostData>(File.ReadAllText(path));

        #region Commands
        /// <summary>Runs one typed command; returns false on quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            try
            {
                switch (words[0])
                {
                    case "order": NewOrder(words); break;
                    case "pay": Pay(FindOrder(words[1]), Money(words[2]), string.Join(" ", words.Skip(3))); break;
                    case "tip": Tip(FindOrder(words[1]), Money(words[2])); break;
                    case "bill": Bill(FindOrder(words[1])); break;
                    case "return": Return(FindOrder(words[1])); break;
                    case "zreport":
                        chequeTaskProcessors.ForEach(p => p.BeforeZReport(null, 0m, cashier, this));
                        chequeTaskProcessors.ForEach(p => p.AfterZReport(null, null, cashier, this));
                        Output.WriteLine("Z-report done");
                        break;
                    case "session":
                        cafeSessionOpening.OnNext((this, this));
                        Output.WriteLine("Cafe session opened");
                        break;
                    case "menu": menuButtons[string.Join(" ", words.Skip(1))](this); break;
                    case "orders": ListOrders(); break;
                    case "quit": return false;
                    default: Output.WriteLine("Commands: order, pay, tip, bill, return, zreport, session, menu, orders, quit"); break;
                }
            }
            catch (Exception e)
            {
                Output.WriteLine($"Command failed: {e.Message}");
            }
            return true;
        }

        private void NewOrder(string[] words)
        {
            var kind = words[1];
            var order = kind == "table" ? new Order() : new DeliveryOrder();
            order.OrderType = new NamedItem { Name = kind == "table" ? "Table" : kind == "delivery" ? "Delivery" : "Pickup" };
            for (var i = 2; i + 1 < words.Length; i += 2)
                order.ProductItems.Add(new ProductItem { Product = new NamedItem { Name = words[i] }, ResultSum = Money(words[i + 1]) });
            lock (orders)
            {
                order.Number = orders.Count + 1;
                orders.Add(order);
            }
            Output.WriteLine($"Order #{order.Number} opened: {order.OrderType.Name}, total {order.ResultSum}");
        }

        private void Pay(Order order, decimal sum, string paymentTypeName)
        {
            var type = paymentTypes.First(p => p.Name == paymentTypeName);
            var payment = new PaymentItem { Type = type, Sum = sum };
            order.PaymentItems.Add(payment);
            if (type.PaymentSystemKey != null && paymentSystems.TryGetValue(type.PaymentSystemKey, out var processor))
            {
                try
                {
                    processor.Pay(sum, order, payment, Guid.NewGuid(), null, cashier, this, this, this, null);
                }
                catch (PaymentActionFailedException e)
                {
                    order.PaymentItems.Remove(payment);
                    Output.WriteLine($"Payment failed: {e.Message}");
                    return;
                }
            }
            Output.WriteLine($"Order #{order.Number}: paid {sum} by {type.Name}");
            if (order.Status != OrderStatus.Closed && order.ProcessedPaymentsSum >= order.ResultSum)
                Close(order);
        }

        private void Tip(Order order, decimal sum)
        {
            if (order.Status != OrderStatus.Closed)
                throw new InvalidOperationException($"Order #{order.Number} is not closed");
            var type = SpinIntegrationPlugin.TipsPaymentType;
            var payment = new PaymentItem { Type = type, Sum = sum };
            paymentSystems[((PaymentType)type).PaymentSystemKey].Pay(sum, order, payment, Guid.NewGuid(), null, cashier, this, this, this, null);
            AddDonation(null, order, donationTypes.First(d => d.PaymentTypes.Contains(type)), type, null, true, sum);
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            Output.WriteLine($"Order #{order.Number}: tip {sum} added");
        }

        private void Bill(Order order)
        {
            foreach (var processor in chequeTaskProcessors)
            {
                var result = processor.BeforeDoCheckAction(new BillTask { OrderId = order.Id }, null, null, this);
                result.BeforeCheque?.ForEach(d => Print(this, d.Markup));
            }
            var bill = new XElement("doc", new XElement("center", $"Bill, order #{order.Number}"),
                order.ProductItems.Select(i => new XElement("pair", new XAttribute("left", i.Product.Name), new XAttribute("right", i.ResultSum))),
                new XElement("pair", new XAttribute("left", "TOTAL"), new XAttribute("right", order.ResultSum)));
            Print(this, bill);
        }

        private void Return(Order order)
        {
            foreach (var payment in order.PaymentItems.ToList())
            {
                var key = ((PaymentType)payment.Type).PaymentSystemKey;
                try
                {
                    if (key != null && paymentSystems.TryGetValue(key, out var processor))
                        processor.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), null, cashier, this, this, null);
                    order.PaymentItems.Remove(payment);
                    Output.WriteLine($"Order #{order.Number}: returned {payment.Sum} by {payment.Type.Name}");
                }
                catch (PaymentActionFailedException e)
                {
                    Output.WriteLine($"Return failed: {e.Message}");
                }
            }
        }

        private void ListOrders()
        {
            foreach (var o in orders)
            {
                Output.WriteLine($"#{o.Number} {o.OrderType.Name} {o.Status}{(o is DeliveryOrder d ? " " + d.DeliveryStatus : "")} total {o.ResultSum}");
                o.PaymentItems.ForEach(p => Output.WriteLine($"   payment {p.Type.Name} {p.Sum}"));
                o.DonationItems.ForEach(p => Output.WriteLine($"   donation {p.Type.Name} {p.Sum}"));
            }
        }

        private Order FindOrder(string number) => orders.First(o => o.Number == int.Parse(number));

        private static decimal Money(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

        private void Close(Order order)
        {
            order.Status = OrderStatus.Closed;
            order.CloseTime = DateTime.Now;
            Output.WriteLine($"Order #{order.Number} closed");
        }
        #endregion

        #region IOperationService
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            paymentSystems[paymentProcessor.PaymentSystemKey] = paymentProcessor;
            Info($"Payment system '{paymentProcessor.PaymentSystemKey}' registered");
            return new Unsubscriber(() => paymentSystems.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor)
            => paymentTypes.Where(p => p.PaymentSystemKey == paymentProcessor.PaymentSystemKey);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
        {
            chequeTaskProcessors.Add(chequeTaskProcessor);
            return new Unsubscriber(() => chequeTaskProcessors.Remove(chequeTaskProcessor));
        }

        public void AddButtonToPluginsMenu(string caption, Action<IViewManager> onClick) => menuButtons[caption] = onClick;

        public ICredentials AuthenticateByPin(string pin)
        {
            if (!data.Pins.Contains(pin))
                throw new UnauthorizedAccessException("Wrong PIN");
            return cashier;
        }

        public ITerminal GetHostTerminal() => new NamedItem { Name = data.TerminalName };

        public IOrder GetOrderById(Guid orderId) => orders.First(o => o.Id == orderId);

        public IOrder TryGetOrderById(Guid orderId) => orders.FirstOrDefault(o => o.Id == orderId);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool tableOrdersOnly = false)
            => orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && !(tableOrdersOnly && o is DeliveryOrder)).ToList();

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted = false)
            => GetOrders(includeDeleted).OfType<IDeliveryOrder>().ToList();

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => paymentTypes;

        /// <summary>
        /// This stub ignores the order and returns every donation type, whereas the Front host
        /// returns only the types compatible with the given order.
        /// </summary>
        public IReadOnlyList<IDonationType> GetDonationTypesCompatibleWith(IOrder order) => donationTypes;

        public void AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, object additionalData = null, bool isProcessedExternally = false, decimal sum = 0m)
        {
            ((Order)GetOrderById(order.Id)).DonationItems.Add(new PaymentItem { Type = paymentType, Sum = sum });
            Info($"Donation {donationType.Name} {sum} ({paymentType.Name}) added to order #{order.Number}");
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            if (credentials != cashier)
                throw new UnauthorizedAccessException("Changes need the credentials of a host user");
            ((EditSession)editSession).Changes.ForEach(change => change());
        }

        public IReceiptPrinter TryGetReceiptChequePrinter(bool fail) => this;

        /// <summary>The receipt printer writes each document to the console as plain lines.</summary>
        public void Print(IReceiptPrinter printer, XElement document)
        {
            Output.WriteLine("----- printed -----");
            foreach (var e in document.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "np": Output.WriteLine(); break;
                    case "line": Output.WriteLine(new string(e.Attribute("symbols").Value[0], 32)); break;
                    case "pair": Output.WriteLine($"{e.Attribute("left").Value,-20}{e.Attribute("right").Value,12}"); break;
                    case "table":
                        var columns = e.Element("columns").Elements().Count();
                        var cells = e.Element("cells").Elements().Select(c => c.Value).ToList();
                        for (var i = 0; i < cells.Count; i += columns)
                            Output.WriteLine(string.Join("", cells.Skip(i).Take(columns).Select(c => $"{c,10}")));
                        break;
                    default: Output.WriteLine(e.Value); break;
                }
            }
            Output.WriteLine("-------------------");
        }

        public void AddErrorMessage(string message, string source) => Output.WriteLine($"[error] {source}: {message}");
        public void AddWarningMessage(string message, string source) => Output.WriteLine($"[warning] {source}: {message}");
        public void AddNotificationMessage(string message, string source) => Output.WriteLine($"[notification] {source}: {message}");
        #endregion

        #region INotificationService, IIntegrationService
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening => cafeSessionOpening;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public string GetDataStorageDirectoryPath() => dataDirectory;
        #endregion

        #region IViewManager: popups print and read the operator's answer
        public void ShowOkPopup(string title, string message) => Output.WriteLine($"[popup] {title}: {message}");

        public void ShowClosePopup(string title, string message) => Output.WriteLine($"[popup] {title}: {message}");

        public bool ShowOkCancelPopup(string title, string message) => Ask($"{title}: {message}", "ok/cancel") == "ok";

        public bool? ShowRetryIgnoreCancelPopup(string title, string message)
        {
            var answer = Ask($"{title}: {message}", "retry/ignore/cancel");
            return answer == "retry" ? true : answer == "ignore" ? (bool?)false : null;
        }

        private string Ask(string text, string choices)
        {
            Output.WriteLine($"[popup] {text} ({choices})?");
            var answer = Input.ReadLine()?.Trim().ToLowerInvariant();
            Output.WriteLine($"[answer] {answer}");
            return answer;
        }
        #endregion

        #region ILog: to standard error
        public void Info(string message) => log.WriteLine($"INFO  {message}");
        public void Warn(string message) => log.WriteLine($"WARN  {message}");
        public void Error(string message) => log.WriteLine($"ERROR {message}");
        public void Error(string message, Exception exception) => log.WriteLine($"ERROR {message} {exception}");
        #endregion

        private class Unsubscriber : IDisposable
        {
            private readonly Action dispose;
            public Unsubscriber(Action dispose) => this.dispose = dispose;
            public void Dispose() => dispose();
        }

        /// <summary>Changes wait here until SubmitChanges applies them in order.</summary>
        private class EditSession : IEditSession
        {
            private readonly Host host;
            public readonly List<Action> Changes = new List<Action>();

            public EditSession(Host host) => this.host = host;

            private Order Find(IOrder order) => (Order)host.GetOrderById(order.Id);

            public void AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, bool isPreliminary)
                => Changes.Add(() => Find(order).PaymentItems.Add(new PaymentItem { Type = paymentType, Sum = sum }));

            public void ChangePaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrder order)
                => Changes.Add(() => Find(order).PaymentItems.First(p => p.Id == paymentItem.Id).Sum = sum);

            public void PayOrder(IOrder order) => Changes.Add(() => host.Close(Find(order)));

            public void SetDeliveryDelivered(IDeliveryOrder order)
                => Changes.Add(() => ((DeliveryOrder)Find(order)).DeliveryStatus = DeliveryStatus.DELIVERED);

            public void ChangeDeliveryActualDeliverTime(DateTime actualDeliverTime, IDeliveryOrder order)
                => Changes.Add(() => ((DeliveryOrder)Find(order)).ActualDeliverTime = actualDeliverTime);
        }
    }
}
