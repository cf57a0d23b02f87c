/*
 * Builds the test host for the plug-in and checks what the plug-in registers when it starts. Data
 * loads the host's JSON data from the test output folder and replaces its user PINs with the
 * single PIN from the app settings. NewHost gives each host a fresh temp folder, reads popup
 * answers from a string and sends host output and plug-in log to one writer. The other test class
 * reuses both helpers, and test parallelization is switched off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using FrontHost;
using LormeDor.Front.DejavooSpinIntegration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    public class HostTests
    {
        /// <summary>The host's data, where the only user PIN is the one in the plug-in's settings.</summary>
        public static HostData Data()
        {
            var data = Host.LoadData(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hostdata.json"));
            data.Pins = new List<string> { ConfigurationManager.AppSettings["iikoUserPin"] };
            return data;
        }

        /// <summary>The host's output and the plug-in's log go to one writer; popups read the answers.</summary>
        public static Host NewHost(HostData data, StringWriter output, string answers = "")
            => new Host(data, Path.Combine(Path.GetTempPath(), "PluginTests", Guid.NewGuid().ToString()), new StringReader(answers), output, output);

        [Fact]
        public void PluginStartsInTheHost()
        {
            var host = NewHost(Data(), new StringWriter());

            Assert.Equal(new[] { "Dejavoo Spin", "Dejavoo Spin Tips", "Dejavoo SpinTRL" }, host.PaymentSystems.Keys.OrderBy(k => k));
            Assert.IsType<ChequeTaskProcessor>(Assert.Single(host.ChequeTaskProcessors));
            Assert.Equal("Dejavoo Spin Tips", SpinIntegrationPlugin.TipsPaymentType.Name);
        }

        [Fact]
        public void StartIsRefusedWithoutTipsPaymentType()
        {
            var data = Data();
            data.PaymentTypes.RemoveAll(p => p.PaymentSystemKey == "Dejavoo Spin Tips");
            data.DonationTypes.Clear();

            // The host constructor starts the plug-in, so the refusal surfaces as an exception
            // thrown by NewHost itself.
            var e = Assert.Throws<InvalidOperationException>(() => NewHost(data, new StringWriter()));
            Assert.Contains("no elements", e.Message);
        }
    }
}
