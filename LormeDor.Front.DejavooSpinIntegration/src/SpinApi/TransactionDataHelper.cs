/*
 * Reads values out of the comma-separated Key=Value text carried in a terminal response's ExtData,
 * and checks the response's result code. Parsing failures are logged and turned into empty or zero
 * defaults rather than thrown.
 */
using System;
using System.Globalization;
using System.Linq;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;
using Resto.Front.Api;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi
{
    public static class TransactionDataHelper
    {
        public static decimal GetDecimalValueFromExtData(ResponseTransaction responseTransaction, string parameter)
        {
            return GetDecimalValueFromData(responseTransaction.AdditionalData, parameter);
        }

        public static decimal GetDecimalValueFromData(string data, string parameter)
        {
            try
            {
                // Only a decimal point is allowed, with invariant culture, so "2.50" parses but a
                // sign or thousands separator fails. Any failure, including a missing key that
                // gives an empty string, is logged and returns 0.
                return decimal.Parse(GetStringValueFromData(data, parameter), NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Param: {parameter}\n {e}");

                return decimal.Zero;
            }
        }

        public static int GetIntegerValueFromData(string data, string parameter)
        {
            try
            {
                // With AllowDecimalPoint, "5.00" parses as 5 but "5.5" throws and yields 0.
                return int.Parse(GetStringValueFromData(data, parameter), NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Param: {parameter}\n {e}");

                return 0;
            }
        }

        /// <summary>
        /// Null data or no matching entry throws inside and returns an empty string. For example,
        /// "Amount=10.50, Tip=2.00" with "Tip" gives "2.00".
        /// </summary>
        public static string GetStringValueFromData(string data, string parameter)
        {
            try
            {
                // Expects "Key=Value,Key=Value" data. The entry must start with the whole key, so
                // "Tip" does not match an entry such as "TipAmount=1".
                return data.Split(',').First(d => d.Trim().StartsWith(parameter + "=")).Replace(parameter + "=", "").Trim();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Param: {parameter}\n {e}");

                return string.Empty;
            }
        }

        public static void CheckIfTransactionSucceeded(ResponseTransaction responseTransaction)
        {
            var successfulResultCode = "0";
            // Any ResultCode other than the exact string "0", null included, throws a plain
            // Exception; a Message of "Not found" replaces the code and reason in the text.
            if (responseTransaction.ResultCode != successfulResultCode)
            {
                var error = "Transaction cancelled. Code: '" + responseTransaction.ResultCode + "'. Reason: '" + responseTransaction.Reason + "'";
                if (responseTransaction.Message == "Not found")
                    error = "Transaction cancelled. Not found";
                PluginContext.Log.Warn(error);

                throw new Exception(error);
            }
        }
    }
}
