/*
 * Plugin entry point that wires the SPin payment integration into the front. The constructor takes
 * the shared SpinClient and the three payment processor singletons, registers each processor as a
 * payment system, registers a cheque task processor and subscribes to cafe session opening. Every
 * handle it gets back goes into subscriptions, and Dispose releases them together.
 * TRLRequestProcessor and the tips payment type are kept in static fields so other classes can
 * reach them. TRL background work and its menu buttons are set up only when the enabledTRL setting
 * reads "true" in any letter case.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using LormeDor.Front.DejavooSpinIntegration.SpinApi;
using LormeDor.Front.DejavooSpinIntegration.SpinProxy;
using LormeDor.Front.DejavooSpinIntegration.TRL;

namespace LormeDor.Front.DejavooSpinIntegration
{
  [PluginLicenseModuleId(21016318), UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
  public class SpinIntegrationPlugin : IFrontPlugin, IDisposable
  {
    private readonly SpinClient spinClient;
    private readonly SpinPaymentProcessor paymentProcessor;
    private readonly SpinPaymentProcessorTRL paymentProcessorTRL;
    private readonly SpinPaymentProcessorTips paymentProcessorTips;
    private readonly IChequeTaskProcessor chequeProcessor;
    /// <summary>
    /// Assigned again each time a plugin instance is constructed, so it always refers to the most
    /// recently created processor.
    /// </summary>
    public static TRLRequestProcessor InvoicesRequestProcessor;
    public static IPaymentType TipsPaymentType;

    /// <summary>
    /// Holds the client, the processors and the registration and subscription handles, in the order
    /// they were obtained.
    /// </summary>
    private readonly List<IDisposable> subscriptions = new List<IDisposable>();

    public SpinIntegrationPlugin()
    {
      spinClient = SpinClient.GetInstance();
      subscriptions.Add(spinClient);

      InvoicesRequestProcessor = new TRLRequestProcessor();

      paymentProcessor = SpinPaymentProcessor.GetInstance();
      subscriptions.Add(paymentProcessor);
      subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));

      paymentProcessorTRL = SpinPaymentProcessorTRL.GetInstance();
      subscriptions.Add(paymentProcessorTRL);
      subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(paymentProcessorTRL));

      paymentProcessorTips = SpinPaymentProcessorTips.GetInstance();
      subscriptions.Add(paymentProcessorTips);
      subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(paymentProcessorTips));
      // First throws if the front reports no active payment type for the tips processor, so at
      // least one must be configured before the plugin starts.
      TipsPaymentType = PluginContext.Operations.GetActivePaymentTypes(paymentProcessorTips).First();

      chequeProcessor = new ChequeTaskProcessor();
      subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(chequeProcessor));

      subscriptions.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpening));

      PluginContext.Operations.CreateEditSession();

      // The enabledTRL key must be present, because calling ToLower on a missing value throws and
      // aborts construction. Any letter case of "true" enables TRL; every other value disables it.
      if (ConfigurationManager.AppSettings["enabledTRL"].ToLower() == "true")
      {

        PluginContext.Log.Info("TRL is enabled");

        TRLService.Start();
        TRLTimer.SetTimer();

        // Each button calls the same static TRL entry points as the startup code, so an operator
        // can restart the service or trigger a queue check or ping by hand.
        PluginContext.Operations.AddButtonToPluginsMenu("SPin: Start TRLService", _ =>
        {
          TRLService.Start();
        });

        PluginContext.Operations.AddButtonToPluginsMenu("SPin: Check TRL queue", _ =>
        {
          TRLTimer.SendCheckQueue();
        });

        PluginContext.Operations.AddButtonToPluginsMenu("SPin: Check web-servers", _ =>
        {
          TRLTimer.SendPing();
        });
      }
      else
      {
        PluginContext.Log.Info("TRL is disabled");
      }
    }

    private void CafeSessionOpening((IReceiptPrinter printer, IViewManager viewManager) obj)
    {
      // A fresh empty list at each session opening clears the terminals recorded as already
      // batch-settled, so settlement is tracked per cafe session.
      ChequeTaskProcessor.TerminalsWithCompletedBatchSettlement = new List<string>();
    }

    public void Dispose()
    {
      // Disposes the handles in the order they were added, starting with the SpinClient.
      subscriptions.ForEach(s => s.Dispose());
    }
  }
}
