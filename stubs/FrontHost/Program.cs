// Stand-in for the Front host program: starts the plug-in and reads cashier commands from standard input.
using System;
using System.IO;

namespace FrontHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var data = Host.LoadData(args.Length > 0 ? args[0] : Path.Combine(baseDir, "hostdata.json"));
            var host = new Host(data, Path.Combine(baseDir, "PluginData"), Console.In, Console.Out, Console.Error);
            Console.WriteLine("FrontHost ready. Commands: order, pay, tip, bill, return, zreport, session, menu, orders, quit");
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            host.Plugin.Dispose();
            return 0;
        }
    }
}
