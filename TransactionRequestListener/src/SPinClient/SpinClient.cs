/*
 * Posts a JSON payload to a path under the terminal's plug-in URL. A success removes the payload's
 * id from the cache. A failed status or any exception stores the payload under that id together
 * with the URL.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TransactionRequestListener.Cache;

namespace TransactionRequestListener.SPinClient
{
    /// <summary>Posts JSON to the plug-in's web endpoint. What is not delivered is kept in the cache for CheckQueue.</summary>
    public class SpinClient
    {
        /// <summary>
        /// One client is shared by all instances. Hitting the 30-second timeout raises an
        /// exception, so the payload ends up in the cache.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string url;

        public SpinClient(string url)
        {
            this.url = url;
        }

        /// <summary>Sends the object without waiting for the answer.</summary>
        public void SentToFrontPlugin(object obj, string path)
        {
            // The task is discarded, so the caller never sees the outcome; the new Guid has no
            // cache entry until a failure adds one.
            _ = SentToFrontPlugin(Guid.NewGuid(), path, JsonConvert.SerializeObject(obj));
        }

        public async Task SentToFrontPlugin(Guid id, string path, string json)
        {
            var target = new Uri(new Uri(url), path);
            try
            {
                var response = await Http.PostAsync(target, new StringContent(json, Encoding.UTF8, "application/json"));
                if (response.IsSuccessStatusCode)
                {
                    Spin.ObjectsToSendCache.Remove(id);
                    Spin.Write($"Delivered ({id}) to {target}");
                    return;
                }
                Spin.Write($"Not delivered ({id}) to {target}: {(int)response.StatusCode} {response.ReasonPhrase}");
            }
            catch (Exception e)
            {
                Spin.Write($"Not delivered ({id}) to {target}: {e.Message}");
            }
            // Both failure paths reach this line. Because Add overwrites by id, resending a cached
            // id keeps a single entry.
            Spin.ObjectsToSendCache.Add(id, new ObjectToSend { TerminalURL = url, ObjectJson = json });
        }
    }
}
