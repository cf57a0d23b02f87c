// Stand-in for the SPIn proxy and card terminal: start options, then serve until Enter or end of input.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace SpinProxy
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new Options();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(value); break;
                    case "--terminals": options.Terminals = value.Split(',').ToList(); break;
                    case "--limit": options.CardLimit = decimal.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--tip": options.Tip = decimal.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--delay": options.SaleDelay = int.Parse(value); break;
                    case "--pick": options.PickInvoice = int.Parse(value); break;
                    default: Console.Error.WriteLine($"Unknown option {args[i]}"); return;
                }
            }
            using (var server = new SpinProxyServer(options, Console.Out))
            {
                server.Start();
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
