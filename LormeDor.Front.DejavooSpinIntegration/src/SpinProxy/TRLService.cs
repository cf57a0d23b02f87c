/*
 * Opens the plugin's inbound HTTP endpoint on localhost at the port named by the trlPort app
 * setting, serving the operations of TRLServiceMethods; a failure during startup is logged and not
 * rethrown.
 */
using Resto.Front.Api;
using System;
using System.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace LormeDor.Front.DejavooSpinIntegration.SpinProxy
{
    public static class TRLService
    {
        /// <summary>
        /// Read once, when the class is first used; TRLTimer.SendPing probes this same port.
        /// </summary>
        private static string port = ConfigurationManager.AppSettings["trlPort"];

        public static void Start()
        {
            try
            {
                var baseAddress = new Uri($"http://localhost:{port}/");

                WebServiceHost host = new WebServiceHost(typeof(TRLServiceMethods), baseAddress);
                host.Open();
                PluginContext.Log.Info("TRL is started");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");

            }
        }
    }

}
