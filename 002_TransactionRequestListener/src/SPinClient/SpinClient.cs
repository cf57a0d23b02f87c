using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TransactionRequestListener.Cache;

namespace TransactionRequestListener.SPinClient
{
    /// <summary>Posts JSON to the plug-in's web endpoint. What is not delivered stays in the cache for CheckQueue.</summary>
    public class SpinClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string url;

        public SpinClient(string url)
        {
            this.url = url;
        }

        /// <summary>Caches the object, then sends it without waiting for the answer.</summary>
        public void SentToFrontPlugin(object obj, string path)
        {
            var id = Guid.NewGuid();
            var json = JsonConvert.SerializeObject(obj);
            Spin.ObjectsToSendCache.Add(id, new ObjectToSend { TerminalURL = url, ObjectJson = json });
            _ = SentToFrontPlugin(id, path, json);
        }

        public async Task SentToFrontPlugin(Guid id, string path, string json)
        {
            var target = new Uri(new Uri(url), path);
            try
            {
                var response = await Http.PostAsync(target, new StringContent(json, Encoding.UTF8, "application/json"));
                if (!response.IsSuccessStatusCode)
                {
                    Spin.Write($"Not delivered ({id}) to {target}: {(int)response.StatusCode} {response.ReasonPhrase}");
                    return;
                }
                Spin.ObjectsToSendCache.Remove(id);
                Spin.Write($"Delivered ({id}) to {target}");
            }
            catch (Exception e)
            {
                Spin.Write($"Not delivered ({id}) to {target}: {e.Message}");
            }
        }
    }
}
