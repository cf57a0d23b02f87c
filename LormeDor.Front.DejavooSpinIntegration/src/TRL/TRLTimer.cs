/*
 * Periodic health check of two local HTTP endpoints. SetTimer starts a repeating five-minute timer
 * whose handler calls SendPing. SendPing probes the proxy server named by
 * localSpinProxyServerAdress, then the plugin's own host on the trlPort port that TRLService
 * opens, and shows each failure as an operator error message. SendCheckQueue separately asks the
 * proxy server to check its queue, and each call builds a fresh HttpClient into the shared
 * _webClient field.
 */
using Resto.Front.Api;
using System;
using System.Configuration;
using System.Net.Http;
using System.Timers;
using Timer = System.Timers.Timer;

namespace LormeDor.Front.DejavooSpinIntegration.TRL
{
    public static class TRLTimer
    {
        private static Timer _timer;
        private static HttpClient _webClient;

        public static void SetTimer()
        {
            PluginContext.Log.Info("Set TRL timer");
            // 300000 ms is five minutes. AutoReset repeats the interval, and Elapsed runs on a
            // thread-pool thread, so each blocking probe ties up that thread.
            _timer = new Timer(300000);
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            _timer.Enabled = true;

        }
        public static void SendCheckQueue()
        {
            // A missing setting makes the Uri constructor throw, and nothing in this method
            // catches it.
            var url = new Uri(ConfigurationManager.AppSettings.Get("localSpinProxyServerAdress"));
            _webClient = new HttpClient(new HttpClientHandler()) { BaseAddress = url };
            PluginContext.Log.Info("Request to TRL (CheckQueue)");
            // The returned task is not awaited, so the method returns before the proxy answers and
            // never sees the result.
            _webClient.GetAsync("/api/terminalRequest/CheckQueue");
        }
        public static void SendPing()
        {
            Uri url= null;

            // Each probe sits in its own outer try, so a failing proxy probe still lets the plugin
            // probe run.
            try
            {
                url = new Uri(ConfigurationManager.AppSettings.Get("localSpinProxyServerAdress"));
                try
                {
                    _webClient = new HttpClient(new HttpClientHandler()) { BaseAddress = url };
                    // Blocking on Result wraps transport failures in AggregateException, which
                    // GetInnerExeption unwraps to the deepest message.
                    var r = _webClient.GetAsync("/api/terminalRequest/Ping").Result;
                    var message = r.Content.ReadAsStringAsync().Result;
                    // A non-success status throws here and the last catch wraps it again, so a
                    // body X ends as "TRL web-server error: 'TRL web-server error: X'".
                    if (r == null || !r.IsSuccessStatusCode)
                    {
                        throw new Exception("TRL web-server error: " + message);
                    }
                }
                catch (AggregateException e)
                {
                    throw new Exception("TRL web-server error: '" + GetInnerExeption(e) + "'");
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    throw new Exception("TRL web-server error: '" + GetInnerExeption(ex) + "'");
                }
                catch (HttpRequestException ex)
                {
                    throw new Exception("TRL web-server error:'" + GetInnerExeption(ex) + "'");
                }
                catch (System.Net.WebException ex)
                {
                    throw new Exception("TRL web-server error: '" + GetInnerExeption(ex) + "'");
                }
                catch (Exception e)
                {
                    throw new Exception("TRL web-server error: '" + GetInnerExeption(e) + "'");

                }

            }
            catch (Exception e)
            {
                // url is still null if the setting was missing, which leaves the URI line empty.
                PluginContext.Operations.AddErrorMessage($"URI: {url}\n" + e.Message, "Dejavoo SPin");
            }

            try
            {
                url = new Uri("http://localhost:" + ConfigurationManager.AppSettings["trlPort"]);

                try
                {
                    _webClient = new HttpClient() { BaseAddress = url };
                    // Probes the endpoint that TRLService opens from the same trlPort setting.
                    var r = _webClient.GetAsync("/get/ping").Result;
                    var message = r.Content.ReadAsStringAsync().Result;
                    if (r == null || !r.IsSuccessStatusCode)
                    {
                        throw new Exception("Plugin web-server error: " + message);
                    }
                }
                catch (AggregateException e)
                {
                    throw new Exception("Plugin web-server error: '" + GetInnerExeption(e) + "'");
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    throw new Exception("Plugin web-server error: '" + GetInnerExeption(ex) + "'");
                }
                catch (HttpRequestException ex)
                {
                    throw new Exception("Plugin web-server error: '" + GetInnerExeption(ex) + "'");
                }
                catch (System.Net.WebException ex)
                {
                    throw new Exception("Plugin web-server error: '" + GetInnerExeption(ex) + "'");
                }
                catch (Exception e)
                {
                    throw new Exception("Plugin web-server error: '" + GetInnerExeption(e) + "'");

                }
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage($"URI: {url}\n" + e.Message, "Dejavoo SPin");
            }
        }

        private static string GetInnerExeption(Exception ex, bool isLoop = false)
        {
            // Only the outermost call logs the full exception; the recursive calls pass true so
            // that no inner layer is logged again.
            if (!isLoop)
                PluginContext.Log.Warn($"{ex}");
            if (ex.InnerException != null)
            {
                // Returns the innermost message: an AggregateException over an
                // HttpRequestException over a WebException yields the WebException's message.
                return GetInnerExeption(ex.InnerException, true);
            }
            return ex.Message;
        }

        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            SendPing();
        }

    }
}
