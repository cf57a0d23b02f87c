/*
 * Talks to the payment terminal's web service over HTTP: it confirms the terminal is Online, posts
 * serialized XML transactions and turns busy or error replies into exceptions. There are two
 * parallel paths. The instance path, reached through the GetInstance singleton, uses the terminal
 * id, key, status path and timeout read from app settings and has its own HttpClient. The static
 * path takes the terminal id as an argument and uses a shared static HttpClient with the
 * trlRequestsTimeOut setting. On either path, ExecuteTransactionAsync serializes the request, runs
 * the blocking status check, then posts and returns the raw body.
 */
using LormeDor.Front.DejavooSpinIntegration.Exceptions;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi
{
    //SPIn API for terminal registered in F1
    public class SpinClient : IDisposable
    {
        /// <summary>
        /// Singleton instance, created on the first GetInstance call and kept for the life of the
        /// process.
        /// </summary>
        private static SpinClient spinClient;
        /// <summary>
        /// Instance HttpClient, bound to baseUrl with the requestsTimeOut setting; the static path
        /// uses webClientTRL instead.
        /// </summary>
        private readonly HttpClient webClient;
        private readonly Uri baseUrl;
        private readonly string terminalStatusUri;

        /// <summary>
        /// Private, so instances come only from GetInstance. Every setting is read here, so a
        /// missing baseUrl or requestsTimeOut throws from the constructor and no instance is
        /// stored.
        /// </summary>
        private SpinClient()
        {
            this.TerminalId = ConfigurationManager.AppSettings["terminalId"];
            this.AuthorizationKey = ConfigurationManager.AppSettings["authorizationKey"];

            this.baseUrl = new Uri(ConfigurationManager.AppSettings["baseUrl"]);
            this.terminalStatusUri = ConfigurationManager.AppSettings["terminalStatusUri"];

            // Seconds, parsed with the current culture; for example "30" gives a 30-second limit
            // for each request made by this client.
            var timeOut = TimeSpan.FromSeconds(double.Parse(ConfigurationManager.AppSettings["requestsTimeOut"]));
            PluginContext.Log.Info($"SpinClient timeOut - {timeOut}");
            webClient = new HttpClient() { BaseAddress = this.baseUrl, Timeout = timeOut };
        }

        public string TerminalId { get; }

        public string AuthorizationKey { get; }

        public static SpinClient GetInstance()
        {
            // Lazily creates the single instance; later calls return the same object and ignore
            // any changed settings.
            return spinClient ?? (spinClient = new SpinClient());
        }

        /// <summary>
        /// Синхронный запрос статуса
        /// </summary>
        public void CheckIsTerminalOnline()
        {
            string terminalStatus;

            try
            {
                // Task.Run executes the async status request on a thread-pool thread, so blocking
                // on Result does not wait on the caller's synchronization context. Result wraps
                // failures in AggregateException, which is why the catch reads InnerException.
                terminalStatus = Task.Run(() => this.GetTerminalStatusAsync()).Result;
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn(e.InnerException.Message);
                // The HTTP or timeout failure is rethrown as TerminalStatusException so
                // ExceptionHandler.Handle shows it to the user.
                throw new TerminalStatusException("Unable to check terminal status: " + e.InnerException.Message, e.InnerException);
            }

            // The body is compared to Online ignoring case; any other text, including an empty
            // body, counts as offline.
            if (string.Equals(terminalStatus, "Online", StringComparison.InvariantCultureIgnoreCase))
            {
                PluginContext.Log.Info($"Terminal status: '{terminalStatus}'");
            }
            else
            {
                throw new
                    TerminalStatusException($"Make sure banking terminal is on and connected to Internet. Terminal status: '{terminalStatus}'.");
            }
        }

        /// <summary>
        /// Синхронный запрос статуса
        /// </summary>
        public static void CheckIsTerminalOnline(string terminalId)
        {
            string terminalStatus;

            try
            {
                // Same check as the instance overload, but for the given terminal id over the
                // shared static client.
                terminalStatus = Task.Run(() => GetTerminalStatusAsync(terminalId)).Result;
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn(e.InnerException.Message);
                throw new TerminalStatusException("Unable to check terminal status: " + e.InnerException.Message, e.InnerException);
            }

            if (string.Equals(terminalStatus, "Online", StringComparison.InvariantCultureIgnoreCase))
            {
                PluginContext.Log.Info($"Terminal status: '{terminalStatus}'");
            }
            else
            {
                throw new
                    TerminalStatusException($"Make sure banking terminal is on and connected to Internet. Terminal status: '{terminalStatus}'.");
            }
        }

        /// <summary>
        /// Асинхронный запрос на оплату
        /// </summary>
        public async Task<string> ExecuteTransactionAsync(Transaction transaction)
        {
            // The request is serialized before the status check, so a serialization failure
            // surfaces before any network call.
            var serializeTransaction = XmlSerializeHelper.SerializeTransaction(transaction);
            var content = new StringContent(serializeTransaction, Encoding.UTF8, "application/xml");

            // Throws TerminalStatusException when the terminal is unreachable or not Online, so no
            // transaction is posted in that case. This call blocks the current thread until the
            // status request finishes.
            this.CheckIsTerminalOnline();

            PluginContext.Log.Info($"Execute transaction");
            // Logged through MaskAuthKey, so the AuthKey value appears as *** in the log.
            PluginContext.Log.Info($"Transaction request. '{MaskAuthKey(serializeTransaction)}'");

            // Posts to the static transactionUri setting, relative to baseUrl, using this
            // instance's client and timeout.
            var response = await webClient.PostAsync(transactionUri, content);
            // A non-success status becomes a plain Exception carrying the status code and request
            // URI; the body is read only on success.
            if (!response.IsSuccessStatusCode)
            {
                this.ThrowHttpResponseException($"Unable to execute POST request", response);
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            PluginContext.Log.Info($"Response:\n  '{responseContent}'");

            // Returns the raw body without checking its content for busy or error replies.
            return responseContent;
        }

        /// <summary>
        /// Static twin of the instance method for an explicit terminal id: it checks that
        /// terminal's status and posts through webClientTRL, so the trlRequestsTimeOut limit
        /// applies.
        /// </summary>
        public static async Task<string> ExecuteTransactionAsync(string terminalId, Transaction transaction)
        {
            var serializeTransaction = XmlSerializeHelper.SerializeTransaction(transaction);
            var content = new StringContent(serializeTransaction, Encoding.UTF8, "application/xml");

            CheckIsTerminalOnline(terminalId);

            PluginContext.Log.Info($"Execute transaction");
            PluginContext.Log.Info($"Transaction request. '{MaskAuthKey(serializeTransaction)}'");

            var response = await webClientTRL.PostAsync(ConfigurationManager.AppSettings["transactionUri"], content);
            if (!response.IsSuccessStatusCode)
            {
                ThrowHttpResponseException($"Unable to execute POST request", response, true);
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            PluginContext.Log.Info($"Response:\n  '{responseContent}'");

            return responseContent;
        }

        /// <summary>
        /// Posts any XML-serializable object to transactionUri with no terminal status check and no
        /// check of the response content; the caller gets the raw body.
        /// </summary>
        public static async Task<string> SentXmlObj<T>(T xmlObjToSent)
        {
            var serializeTransaction = XmlSerializeHelper.SerializeRequest(xmlObjToSent);
            var content = new StringContent(serializeTransaction, Encoding.UTF8, "application/xml");

            PluginContext.Log.Info($"Request to SpinProxy:\n '{MaskAuthKey(serializeTransaction)}'");

            var response = await webClientTRL.PostAsync(transactionUri, content);
            if (!response.IsSuccessStatusCode)
            {
                ThrowHttpResponseException($"Unable to execute POST request", response, true);
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            PluginContext.Log.Info($"Response from SpinProxy:\n  '{responseContent}'");

            return responseContent;
        }

        /// <summary>
        /// Replaces the text of each AuthKey element with ***, so
        /// &lt;AuthKey&gt;abc&lt;/AuthKey&gt; becomes &lt;AuthKey&gt;***&lt;/AuthKey&gt;; null
        /// input yields an empty string.
        /// </summary>
        private static string MaskAuthKey(string xml)
        {
            return Regex.Replace(xml ?? string.Empty, "<AuthKey>[^<]*</AuthKey>", "<AuthKey>***</AuthKey>");
        }

        #region [TRL]

        /// <summary>
        /// Static fields are initialized before first use of SpinClient. A missing baseUrl or a
        /// non-numeric trlRequestsTimeOut therefore throws TypeInitializationException and makes
        /// the whole type unusable, instance path included.
        /// </summary>
        private static readonly HttpClient webClientTRL = new HttpClient() { BaseAddress = new Uri(ConfigurationManager.AppSettings["baseUrl"]), Timeout = TimeSpan.FromSeconds(double.Parse(ConfigurationManager.AppSettings["trlRequestsTimeOut"])) };
        private static readonly string transactionUri = ConfigurationManager.AppSettings["transactionUri"];

        /// <summary>
        /// Status check for an explicit terminal id: it sends a GET to terminalStatusUri with
        /// RegisterId appended as a query parameter and returns the body text.
        /// </summary>
        private static async Task<string> GetTerminalStatusAsync(string terminalId)
        {
            var uri = ConfigurationManager.AppSettings["terminalStatusUri"] + "?RegisterId=" + terminalId;
            var response = await webClientTRL.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                ThrowHttpResponseException("Unable to check terminal status", response, true);
            }

            return await response.Content.ReadAsStringAsync();
        }
        #endregion
        /// <summary>
        /// Same request for this instance's configured terminal id, over the instance client.
        /// </summary>
        private async Task<string> GetTerminalStatusAsync()
        {
            var uri = terminalStatusUri + "?RegisterId=" + this.TerminalId;
            var response = await webClient.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                this.ThrowHttpResponseException("Unable to check terminal status", response);
            }

            return await response.Content.ReadAsStringAsync();
        }
        /// <summary>
        /// Метод для выброса ошибки запроса
        /// </summary>
        private void ThrowHttpResponseException(string message, HttpResponseMessage response)
        {
            // The message holds the given text, the status code with its reason phrase, and the
            // request URI; the response body is not included.
            var requestUri = response.RequestMessage.RequestUri;
            throw new Exception($"{message}\nResponse code '{response.StatusCode} {response.ReasonPhrase}'.\n{requestUri}");
        }

        /// <summary>
        /// Статический метод для выброса ошибки запроса
        /// </summary>
        private static void ThrowHttpResponseException(string message, HttpResponseMessage response, bool isStaticMethod = true)
        {
            // The bool only makes this signature distinct from the instance overload; static
            // callers pass true explicitly so this version is chosen.
            var requestUri = response.RequestMessage.RequestUri;
            throw new Exception($"{message}\nResponse code '{response.StatusCode} {response.ReasonPhrase}'.\n{requestUri}");
        }

        /// <summary>
        /// Проверяет содержится ли в переданном контенте ошибка.
        /// </summary>
        public void CheckIsResponseContainsError(string responseContent)
        {
            var terminalBusyError = "Busy";
            // Checked first and matched anywhere in the text, ignoring case, so a body containing
            // both Busy and Error is reported as busy.
            if (responseContent.IndexOf(terminalBusyError, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                PluginContext.Log.Warn($"Response content: {responseContent}");
                throw new TransactionException($"Make sure banking terminal is online. Error: {terminalBusyError}");
            }

            // Any Error substring, ignoring case, counts as a failure, whether it sits in a tag
            // name or a value; the details are then pulled from the XML.
            if (responseContent.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                PluginContext.Log.Warn($"Response content: {responseContent}");

                // Parsing can itself throw if the body is not XML or lacks the expected nodes;
                // that exception then propagates instead of the TransactionException.
                var error = this.GetErrorFromTransactionResponse(responseContent);

                throw new TransactionException($"Transaction is not successful. Error: {error}");
            }
        }

        /// <summary>
        /// Static copy of the check above; the bool only separates its signature from the instance
        /// method.
        /// </summary>
        public static void CheckIsResponseContainsError(string responseContent, bool isStatic = true)
        {
            var terminalBusyError = "Busy";
            if (responseContent.IndexOf(terminalBusyError, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                PluginContext.Log.Warn($"Response content: {responseContent}");
                throw new TransactionException($"Make sure banking terminal is online. Error: {terminalBusyError}");
            }

            if (responseContent.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                PluginContext.Log.Warn($"Response content: {responseContent}");

                var error = GetErrorFromTransactionResponse(responseContent, true);

                throw new TransactionException($"Transaction is not successful. Error: {error}");
            }
        }

        private string GetErrorFromTransactionResponse(string responseContent)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(responseContent);
            // Finds the first response element anywhere in the document and formats its Message,
            // ResultCode and RespMSG as "Msg: 'm'; Code: 'c'; Reason: 'r'", with RespMSG run
            // through StringFromStringWithHex.
            var response = xmlDocument.SelectSingleNode("//response");
            var msgNode = response.SelectSingleNode("Message");
            var resultCode = response.SelectSingleNode("ResultCode");
            var reason = response.SelectSingleNode("RespMSG");
            return $"Msg: '{msgNode.InnerText}'; Code: '{resultCode.InnerText}'; Reason: '{StringFromStringWithHex(reason.InnerText)}'";
        }
        private static string GetErrorFromTransactionResponse(string responseContent, bool isStatic = true)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(responseContent);
            var response = xmlDocument.SelectSingleNode("//response");
            var msgNode = response.SelectSingleNode("Message");
            var resultCode = response.SelectSingleNode("ResultCode");
            var reason = response.SelectSingleNode("RespMSG");
            return $"Msg: '{msgNode.InnerText}'; Code: '{resultCode.InnerText}'; Reason: '{StringFromStringWithHex(reason.InnerText)}'";
        }

        /// <summary>
        /// Decodes %XX escapes one byte at a time, for example "a%20b" becomes "a b". The text before
        /// the first % is not decoded. Chunks that fail to parse are left as they are, with the %
        /// signs removed.
        /// </summary>
        private static string StringFromStringWithHex(string stringWithHex)
        {
            if (stringWithHex.Contains("%"))
            {
                var arr = stringWithHex.Split('%');
                foreach (var s in arr.Skip(1))
                {
                    try
                    {
                        var str = s.Substring(0, 2);
                        var numberChars = str.Length;
                        var bytes = new string[numberChars / 2];
                        for (var i = 0; i < bytes.Length; i++)
                        {
                            bytes[i] = str.Substring(i * 2, 2);
                        }

                        var res = bytes.Select(value => Convert.ToByte(value, 16)).ToArray();
                        string newStr = Encoding.UTF8.GetString(res);
                        // Replace changes every occurrence of that escape in the whole string, so
                        // a repeated escape such as two %20 is decoded on the first pass.
                        stringWithHex = stringWithHex.Replace("%" + str, newStr);
                    }
                    catch (Exception)
                    { }
                }
                // Strips every % left over, including those from chunks that failed to decode;
                // "50%" therefore becomes "50".
                stringWithHex = stringWithHex.Replace("%", "");
            }

            return stringWithHex;
        }

        /// <summary>
        /// Releases only the instance HttpClient; the static webClientTRL stays open for the static
        /// methods.
        /// </summary>
        public void Dispose()
        {
            this.webClient.Dispose();
        }
    }
}
