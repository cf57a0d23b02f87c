/*
 * Turns exceptions from the payment and tip flows into log entries and messages for the user,
 * after unwrapping one level of InnerException.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace LormeDor.Front.DejavooSpinIntegration.Exceptions
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Logs the full exception text and adds a message to the front's error list without
        /// throwing, so the caller keeps running.
        /// </summary>
        public static void HandleTipToClosedOrder(Exception ex)
        {
            var exception = ex.InnerException ?? ex;
            PluginContext.Log.Error(exception.ToString());
            // добавляем ошибку в лог F1
            PluginContext.Operations.AddErrorMessage($"Error raised while adding tip. Please delete last added tip and try again. Error: {exception.Message}",
                exception.TargetSite.ToString());
        }

        /// <summary>
        /// Always ends by throwing PaymentActionFailedException with the unwrapped message. Only
        /// the two plugin exceptions also get a popup; any other exception is logged with its stack
        /// trace.
        /// </summary>
        public static void Handle(Exception ex, IViewManager viewManager)
        {
            var exception = ex.InnerException ?? ex;

            if (exception is TerminalStatusException || exception is TransactionException)
            {
                PluginContext.Log.Error(exception.Message);
                viewManager.ShowClosePopup("Error", exception.Message);
            }
            else
            {
                PluginContext.Log.Error(exception.ToString());
            }

            throw new PaymentActionFailedException(exception.Message);
        }
    }
}
