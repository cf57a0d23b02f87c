namespace LormeDor.Front.DejavooSpinIntegration.Cache
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;

    using Newtonsoft.Json;

    using Resto.Front.Api;

    /// <summary>
    /// Record of one paid card transaction, serialized as an element of the JSON array in the cache
    /// file.
    /// </summary>
    public class PaidTransaction
    {
        public string OrderNumber { get; set; }

        public Guid OrderId { get; set; }

        public string TransactionId { get; set; }

        public decimal Amount { get; set; }

        public string LastFourPanDigits { get; set; }
    }

    /// <summary>
    /// Keeps paid transactions in a JSON file in the plugin data directory; every operation reads
    /// the whole file and rewrites it.
    /// </summary>
    public class PaidTransactionCache
    {
        /// <summary>
        /// The instance of transacitons cache.
        /// </summary>
        private static PaidTransactionCache cache;

        /// <summary>
        /// The cache file path.
        /// </summary>
        private readonly string cacheFilePath;

        /// <summary>
        /// A value indicating whether method is busy.
        /// </summary>
        private static bool isBusy;

        /// <summary>
        /// Lets one add or remove at a time read, change and rewrite the file.
        /// </summary>
        private static readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Prevents a default instance of the <see cref="PaidTransactionCache"/> class from being created.
        /// </summary>
        private PaidTransactionCache()
        {
            this.cacheFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "paidTransactionsCache.json");
        }

        /// <summary>
        /// The getInstance.
        /// </summary>
        /// <returns>
        /// The <see cref="PaidTransactionCache"/>.
        /// </returns>
        public static PaidTransactionCache GetInstance()
        {
            // Lazy singleton without locking, so concurrent first calls can each create an
            // instance.
            return cache ?? (cache = new PaidTransactionCache());
        }

        /// <summary>
        /// The add transaction async.
        /// </summary>
        /// <param name="transaction">
        /// The transaction.
        /// </param>
        /// <param name="orderId">
        /// The order id.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task AddTransactionAsync(ResponseTransaction transaction, Guid orderId)
        {
            // The write lock is held from the read to the write, so two adds cannot interleave.
            await writeLock.WaitAsync();
            try
            {
                var transactions = await GetTransactionsFromFileAsync();
                transactions.Add(new PaidTransaction
                                     {
                                         TransactionId = transaction.Id, 
                                         OrderNumber = transaction.InvoiceNumber,
                                         OrderId = orderId,
                                         Amount = SpinApi.TransactionDataHelper.GetDecimalValueFromExtData(transaction, "Amount"),
                                         LastFourPanDigits = SpinApi.TransactionDataHelper.GetStringValueFromData(transaction.AdditionalData, "AcntLast4")
                });

                var contentString = JsonConvert.SerializeObject(transactions, Formatting.Indented);
                // OpenWrite does not truncate, so if the new JSON is shorter than the file, old bytes
                // remain after it; an add makes the list longer, so this holds only while nothing
                // shrinks it.
                using (var cacheFileStream = File.OpenWrite(this.cacheFilePath))
                {
                    var data = System.Text.Encoding.UTF8.GetBytes(contentString);
                    await cacheFileStream.WriteAsync(data, 0, data.Length);
                }
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// The remove transaction async.
        /// </summary>
        /// <param name="transaction">
        /// The transaction.
        /// </param>
        /// <param name="orderId">
        /// The order id.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task RemoveTransactionAsync(ResponseTransaction transaction, Guid orderId)
        {
            await writeLock.WaitAsync();
            try
            {
                var transactions = await GetTransactionsFromFileAsync();
                var transactionForRemove = transactions.Find(t => t.TransactionId == transaction.Id && t.OrderId == orderId);
                // When no match is found, Find returns null and Remove(null) just returns false,
                // leaving the list unchanged.
                transactions.Remove(transactionForRemove);
                
                var contentString = JsonConvert.SerializeObject(transactions, Formatting.Indented);
                // File.Create truncates, which is needed here because the list can shrink.
                using (var cacheFileStream = File.Create(this.cacheFilePath))
                {
                    var data = System.Text.Encoding.UTF8.GetBytes(contentString);
                    await cacheFileStream.WriteAsync(data, 0, data.Length);
                }
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// The get transaction id async.
        /// </summary>
        /// <param name="orderId">
        /// The order id.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<Guid> GetTransactionIdAsync(Guid orderId)
        {
            PluginContext.Log.Info($"Get paid transaction id for order {orderId}");
            var transaction = await this.GetTransactionAsync(orderId);
            if (transaction == null)
            {
                PluginContext.Log.Warn("Transaction id not found");
                return Guid.Empty;
            }
            
            PluginContext.Log.Info("Transaction id found");
            // TransactionId must hold a GUID string, or Guid.Parse throws; an unknown order yields
            // Guid.Empty instead.
            return Guid.Parse(transaction.TransactionId);
        }

        /// <summary>
        /// Get paid transactions sum.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<decimal> GetPaidTransactionsSumAsync()
        {
            PluginContext.Log.Info("Get paid transactions");
            // Sums every stored record regardless of order or terminal; an empty or missing file
            // gives 0.
            var paidTransactionsSum = (await this.GetTransactionsFromFileAsync()).Sum(s => s.Amount);
            return paidTransactionsSum;
        }

        /// <summary>
        /// The get transaction async.
        /// </summary>
        /// <param name="orderId">
        /// The order id.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<PaidTransaction> GetTransactionAsync(Guid orderId)
        {
            var transactions = await this.GetTransactionsFromFileAsync();
            // Returns the first record for the order when an order has several payments.
            return transactions.FirstOrDefault(t => t.OrderId == orderId);
        }

        /// <summary>
        /// The clear.
        /// </summary>
        public void Clear()
        {
            try
            {
                // Archives the file with a day suffix, for example
                // "paidTransactionsCache.json_05-03-2024"; a second clear on the same day fails on
                // the existing name.
                File.Move(this.cacheFilePath, this.cacheFilePath + "_" + DateTime.Now.ToString("dd-MM-yyyy"));
            }
            catch (Exception)
            {
                // The retry adds a random five-digit suffix; if the file does not exist this also
                // throws and DeleteOldFiles is not reached.
                File.Move(this.cacheFilePath, this.cacheFilePath + $"_{DateTime.Now.ToString("dd-MM-yyyy")}_{new Random().Next(10000, 99999)}");
            }

            this.DeleteOldFiles();
        }

        /// <summary>
        /// Delete old files has from dejavoo integration folder. 
        /// </summary>
        public void DeleteOldFiles()
        {
            try
            {
                // Only this cache's archived files ("<cache file>_<date>...") are looked at; the
                // live cache files of both caches stay.
                var oldFiles = Directory.GetFiles(PluginContext.Integration.GetDataStorageDirectoryPath(), Path.GetFileName(this.cacheFilePath) + "_*");
                foreach (var oldFile in oldFiles)
                {
                    try
                    {
                        // Uses creation time, so a file created six days ago is removed even if
                        // written to today.
                        if (File.GetCreationTime(oldFile).AddDays(5) < DateTime.Now)
                        {
                            File.Delete(oldFile);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A file that cannot be deleted is logged and skipped so the rest are
                        // still processed.
                        PluginContext.Log.Warn(exception.Message ?? "");
                    }
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Warn(exception.Message ?? "");
            }
        }

        /// <summary>
        /// Get transactions from file async.
        /// </summary>
        /// <returns>
        /// <see cref="Task"/>.
        /// </returns>
        private async Task<List<PaidTransaction>> GetTransactionsFromFileAsync()
        {
            // Polls once per second while another read holds the flag; the check and the set are
            // not atomic, so this does not fully exclude parallel readers.
            while (isBusy)
            {
                await Task.Delay(1000);
            }

            isBusy = true;

            // The flag is cleared however the read ends, so a failed read does not block later calls.
            try
            {
                if (File.Exists(this.cacheFilePath))
                {
                    string contentString;
                    using (var cacheFileStream = File.OpenText(this.cacheFilePath))
                    {
                        contentString = await cacheFileStream.ReadToEndAsync();
                    }

                    var transactions = JsonConvert.DeserializeObject<List<PaidTransaction>>(contentString);
                    // An empty file deserializes to null, which becomes an empty list.
                    return transactions ?? new List<PaidTransaction>();
                }

                // Creates an empty file so later OpenWrite calls find it; disposing the stream
                // releases the handle before writing.
                using (File.Create(this.cacheFilePath))
                {
                    return new List<PaidTransaction>();
                }
            }
            finally
            {
                isBusy = false;
            }
        }
    }
}
