/*
 * Hooks into the cash register's cheque and report events to print extra markup before a bill and
 * to run Dejavoo SPin batch settlements before a Z report. Before a bill cheque, markup queued in
 * PrintHelpers.ChequesAdditionalInfo for the order is printed ahead of it and then removed from
 * the queue. Before a Z report, the main terminal is settled and, when the enabledTRL setting is
 * true, so is each terminal known to the TRL cache. Each settled total is compared with the paid
 * sum held in the matching cache. The static TerminalsWithCompletedBatchSettlement list is shared
 * by both paths, so a terminal already in it is skipped on later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LormeDor.Front.DejavooSpinIntegration.Cache;
using LormeDor.Front.DejavooSpinIntegration.SpinApi;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using BillTask = Resto.Front.Api.Data.Device.Tasks.BillTask;

namespace LormeDor.Front.DejavooSpinIntegration
{
	public class ChequeTaskProcessor : IChequeTaskProcessor
	{
		/// <summary>
		/// Holds the ids of terminals whose settlement passed every check. It is static, so all
		/// instances share it, and it is consulted before each settlement so a terminal is not
		/// settled twice.
		/// </summary>
		public static List<string> TerminalsWithCompletedBatchSettlement = new List<string>();
		private readonly SpinClient spinClient;

		public ChequeTaskProcessor()
		{
			spinClient = SpinClient.GetInstance();
		}
		public bool IsPrimary => true;

		public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
		{
		}

		public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
		{
		}

		public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
		{
			var result = new BeforeDoCheckActionResult();
			try
			{
				// If the cast or the lookup throws, the empty catch below swallows it and the
				// default result, with no extra documents, is returned.
				var additionalInfo = PrintHelpers.ChequesAdditionalInfo[((BillTask)chequeTask).OrderId];
				if (additionalInfo != null)
				{
					result = new BeforeDoCheckActionResult {BeforeCheque = new List<Document>
					{
						new Document
						{
							Markup = additionalInfo
						}
					}};
					// The entry is removed after use, so the markup is printed once per order and
					// a later cheque for the same order gets nothing extra.
					PrintHelpers.ChequesAdditionalInfo.Remove(((BillTask)chequeTask).OrderId);
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{
		}

		public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{
		}

		public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
		{
		}

		public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
		{
			// tryAgain starts false, so the loop runs once unless the error popup asks for a
			// retry. A null answer from the popup means cancel and aborts the Z report by
			// throwing.
			bool? tryAgain = false;
			bool success = false;
			PaidTransactionCache cacheProvider = PaidTransactionCache.GetInstance();
			// The cached sum is read once, before the retry loop, so every retry compares against
			// the same figure.
			decimal cachedSum = cacheProvider.GetPaidTransactionsSumAsync().Result;
			do
			{
				try
				{
					// Settlement runs only when both credentials are set and neither is the
					// all-zero value treated here as default settings. Otherwise the step is only
					// logged.
					if (spinClient.TerminalId !=null && spinClient.AuthorizationKey!=null)
					{
						if(spinClient.TerminalId != "000000000" && 
						   spinClient.AuthorizationKey != "000000000")
						{
							if (TerminalsWithCompletedBatchSettlement.Contains(spinClient.TerminalId))
							{
								PluginContext.Log.Info($"BeforeZReport - batch sattlement for {spinClient.TerminalId} completed earlier");
							}
							else
							{
								success = TryExecuteBatchSettlement(cachedSum);
							}
						}
						else
						{
							PluginContext.Log.Info("BeforeZReport - spinClient terminal has default settings");
						}
					}
					else
					{
						PluginContext.Log.Info("BeforeZReport - spinClient terminal is null");
					}
				}
				catch (Exception e)
				{
					// A true answer (retry) runs the loop again. A false answer (ignore) ends it
					// without success and goes on to clear the cache.
					tryAgain = viewManager.ShowRetryIgnoreCancelPopup("Dejavoo SPin. TerminalId - " + spinClient.TerminalId, "Batch settlement error: " + e.Message);

					if (!tryAgain.HasValue)
						throw new OperationCanceledException("Operation canceled");
				}

			} while (tryAgain.GetValueOrDefault() && !success);
			// The main cache is cleared whether settlement succeeded, was skipped or was ignored
			// after an error.
			cacheProvider.Clear();
			// Only a case-insensitive "true" turns on the extra per-terminal settlements below.
			if ( System.Configuration.ConfigurationManager.AppSettings["enabledTRL"].ToLower() == "true")
			{
				PaidTRLTransactionCache cacheTRLProvider = PaidTRLTransactionCache.GetInstance();
				var terminalsData = cacheTRLProvider.GetTerminalsInfoForBatchSattlement().Result;
				foreach (KeyValuePair<string, string> pair in terminalsData)
				{
					// The flags are reset for each terminal so one terminal's retry state does not
					// carry over to the next.
					success = false;
					tryAgain = false;
					
					if (TerminalsWithCompletedBatchSettlement.Contains(pair.Key))
					{
						PluginContext.Log.Info($"BeforeZReport - batch sattlement for {pair.Key} completed earlier");
						continue;
					}

					do
					{
						try
						{
							// The sum is read inside the try, so a cache failure is offered for
							// retry just like a settlement failure.
							decimal cachedSumTRL = cacheTRLProvider.GetPaidTransactionsSumAsync(pair.Key).Result;
							success = TryExecuteTRLBatchSettlement(pair.Key, pair.Value, cachedSumTRL);
						}
						catch (Exception e)
						{
							PluginContext.Log.Error(e.Message ?? "");
							tryAgain = viewManager.ShowRetryIgnoreCancelPopup("Dejavoo SPin. TerminalId - " + pair.Key, "Batch settlement error: " + e.Message);

							if (!tryAgain.HasValue)
								throw new OperationCanceledException("Operation canceled");
						}

					} while (tryAgain.GetValueOrDefault() && !success);
				}
				cacheTRLProvider.Clear();
			}
			
		}

		private bool TryExecuteBatchSettlement(decimal sum)
		{
			PluginContext.Log.Info("Execute batch settlement");

			BatchSettlementTransaction spinTransaction = new BatchSettlementTransaction(spinClient.TerminalId, spinClient.AuthorizationKey);

			try
			{
				// The raw response is deserialized, then scanned for an error, then its result
				// checked. Any failure is rethrown as a plain Exception, so the caller's popup
				// shows its message.
				var strTransactionResult = spinClient.ExecuteTransactionAsync(spinTransaction).Result;
				var deserializedTransactionResult = XmlSerializeHelper.DerializeResponseTransaction(strTransactionResult);
				spinClient.CheckIsResponseContainsError(strTransactionResult);
				
				TransactionDataHelper.CheckIfTransactionSucceeded(deserializedTransactionResult);
				TryCheckTransactionsSum(deserializedTransactionResult.AdditionalData, sum);

				PluginContext.Log.Info("Batch settlement executed successfuly");
				// This id is recorded only after all checks pass. A sum mismatch does not prevent
				// it, because TryCheckTransactionsSum only prints a cheque.
				TerminalsWithCompletedBatchSettlement.Add(spinClient.TerminalId);

			}
			catch (Exception e)
			{
				// Unwraps one level, which for the blocking .Result calls is the
				// AggregateException around the real error.
				string errMessage = e.InnerException != null ? e.InnerException.Message : e.Message;

				PluginContext.Log.Warn(errMessage ?? "");
				throw new Exception(errMessage);
			}
			PluginContext.Log.Info("----------------------------------------");
			return true;
		}

		private bool TryExecuteTRLBatchSettlement(string terminalId, string authorizationKey, decimal sum)
		{
			PluginContext.Log.Info("Execute TRL batch settlement ("+terminalId+")");

			BatchSettlementTransaction spinTransaction = new BatchSettlementTransaction(terminalId, authorizationKey);

			try
			{
				// Unlike the main path, this uses the static SpinClient calls keyed by terminal id
				// and passes true to the error check.
				var strTransactionResult = SpinClient.ExecuteTransactionAsync(terminalId, spinTransaction).Result;

				PluginContext.Log.Info(strTransactionResult);

				var deserializedTransactionResult = XmlSerializeHelper.DerializeResponseTransaction(strTransactionResult);

				SpinClient.CheckIsResponseContainsError(strTransactionResult, true);

				TransactionDataHelper.CheckIfTransactionSucceeded(deserializedTransactionResult);
				TryCheckTransactionsSum(deserializedTransactionResult.AdditionalData, sum, terminalId);

				PluginContext.Log.Info("Batch settlement executed successfuly (" + terminalId + ")");
				TerminalsWithCompletedBatchSettlement.Add(terminalId);

			}
			catch (Exception e)
			{
				string errMessage = e.InnerException != null ? e.InnerException.Message : e.Message;

				PluginContext.Log.Warn(errMessage ?? "");
				throw new Exception(errMessage);
			}
			PluginContext.Log.Info("----------------------------------------");
			return true;
		}

		private void TryCheckTransactionsSum(string transReportString, decimal sumFromCache, string terminalId = null)
		{
			// A null id stands for the main terminal, which lets the main path leave the argument
			// out.
			terminalId = terminalId == null ? spinClient.TerminalId : terminalId;

			PluginContext.Log.Info($"Try check transactions sum ({terminalId})");
			PluginContext.Log.Info($"Sum from cache - {sumFromCache}");

			// Tips are left out of the report total. For example, TotalAmt 120.00 with TipAmt
			// 20.00 gives 100.00, which must equal the cached paid sum.
			decimal sumFromReport = TransactionDataHelper.GetDecimalValueFromData(transReportString, "TotalAmt")
									- TransactionDataHelper.GetDecimalValueFromData(transReportString, "TipAmt");

			PluginContext.Log.Info($"Sum from report - {sumFromReport}");

			if (sumFromCache != sumFromReport)
			{
				PluginContext.Log.Warn("Sums do not match. Printing error cheque");
				// A mismatch only prints an error cheque and returns without throwing, so the
				// settlement still counts as successful.
				PrintHelpers.PrintReportExceptionCheque(terminalId, "Amounts do not match", sumFromCache, sumFromReport);
				return;
			}

			PluginContext.Log.Info("Sums match");
		}
	}
}
