/*
 * Keeps paid TRL transactions in a JSON file in the plugin's data storage folder, one entry per
 * payment, keyed by order and tagged with terminal id and auth key. Each add overload maps a
 * different source model into a PaidTRLTransaction, then reads the whole list, appends and
 * rewrites the file while holding the static semaphore; remove does the same with a lookup.
 * Lookups by order, per-terminal sums and the terminal list for batch settlement read the file
 * without the semaphore. Clear archives the file under a dated name and then DeleteOldFiles drops
 * archives older than five days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Front.DejavooSpinIntegration.Cache
{
    using LormeDor.Front.DejavooSpinIntegration.TRL.DTOs;

    /// <summary>
    /// Adds the terminal and auth key that the per-terminal sum and the batch settlement grouping
    /// depend on.
    /// </summary>
    public class PaidTRLTransaction : PaidTransaction
    {
        public string TerminalId { get; set; }

        public string AuthKey { get; set; }
    }

    /// <summary>
    /// Reached only through GetInstance, so every caller shares one file path and one static write
    /// lock.
    /// </summary>
    public class PaidTRLTransactionCache
    {
        /// <summary>
        /// The instance of paid transactions cache.
        /// </summary>
        private static PaidTRLTransactionCache cache;

        /// <summary>
        /// The cache file path.
        /// </summary>
        private readonly string cacheFilePath;

        /// <summary>
        /// Lets one add or remove at a time read, change and rewrite the file.
        /// </summary>
        private static readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Prevents a default instance of the <see cref="PaidTRLTransactionCache"/> class from being created.
        /// </summary>
        private PaidTRLTransactionCache()
        {
            // The file name differs from PaidTransactionCache's, so both caches can share the
            // folder, and DeleteOldFiles builds its search pattern from this name.
            this.cacheFilePath = Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(),
                "paidTRLTransactionsCache.json");
        }

        /// <summary>
        /// The getInstance.
        /// </summary>
        /// <returns>
        /// The <see cref="PaidTRLTransactionCache"/>.
        /// </returns>
        public static PaidTRLTransactionCache GetInstance()
        {
            // The first call builds the instance and fixes the path, so PluginContext.Integration
            // must already be available then; later calls return that same object.
            return cache ?? (cache = new PaidTRLTransactionCache());
        }

        /// <summary>
        /// The amount comes from the ext data "Amount" and the last four digits from the additional
        /// data "AcntLast4"; the auth key is taken as passed.
        /// </summary>
        public async Task AddTransactionAsync(ResponseTransaction transaction, Guid orderId, string authKey)
        {
            // The lock covers the read, the append and the write together, so two concurrent adds
            // or removes cannot both read the old list and lose an entry.
            await writeLock.WaitAsync();
            try
            {
                // Returns an empty list for a missing or empty file, so the first add writes a
                // one-item array.
                var transactions = await this.GetTransactionsFromFileAsync();
                transactions.Add(new PaidTRLTransaction
                                     {
                                         TerminalId = transaction.TerminalId,
                                         AuthKey = authKey,
                                         TransactionId = transaction.Id,
                                         OrderNumber = transaction.InvoiceNumber,
                                         OrderId = orderId,
                                         Amount = SpinApi.TransactionDataHelper.GetDecimalValueFromExtData(transaction, "Amount"),
                                         LastFourPanDigits = SpinApi.TransactionDataHelper.GetStringValueFromData(transaction.AdditionalData, "AcntLast4")
                                     });

                // The whole list is serialized again, and the file is read back as UTF-8 text by
                // GetTransactionsFromFileAsync.
                var contentString = JsonConvert.SerializeObject(transactions, Formatting.Indented);
                using (var cacheFileStream = File.OpenWrite(this.cacheFilePath))
                {
                    var data = System.Text.Encoding.UTF8.GetBytes(contentString);
                    await cacheFileStream.WriteAsync(data, 0, data.Length);
                }
            }
            finally
            {
                // Released in finally so a failed read, parse or write does not leave the
                // semaphore held and block every later add and remove.
                writeLock.Release();
            }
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
        public async Task AddTransactionAsync(TransactionData transaction, Guid orderId)
        {
            // Same read, append and rewrite under the lock as the first overload.
            await writeLock.WaitAsync();
            try
            {
                var transactions = await GetTransactionsFromFileAsync();
                // The auth key is the enum name "TransactionData", which is non-empty, so these
                // entries still count in GetTerminalsInfoForBatchSattlement; the amount is divided
                // by 100, e.g. 1250 becomes 12.50.
                transactions.Add(new PaidTRLTransaction
                                     {
                                         TerminalId = transaction.TerminalId, 
                                         AuthKey = TRLrequestType.TransactionData.ToString(), 
                                         TransactionId = transaction.Id, 
                                         OrderNumber = transaction.InvoiceNumber,
                                         OrderId = orderId,
                                         Amount = (decimal)transaction.Amount / 100,
                                         LastFourPanDigits = transaction.CardNumber
                                     });

                var contentString = JsonConvert.SerializeObject(transactions, Formatting.Indented);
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
        /// The add transaction async.
        /// </summary>
        /// <param name="transaction">
        /// The transaction.
        /// </param>
        /// <param name="orderId">
        /// The order id.
        /// </param>
        /// <param name="terminalId">
        /// The terminal id.
        /// </param>
        /// <param name="authKey">
        /// The Auth Key.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task AddTransactionAsync(TransactionModel transaction, Guid orderId, string terminalId, string authKey)
        {
            // Same read, append and rewrite under the lock; the terminal id and auth key come from
            // the caller, not the model.
            await writeLock.WaitAsync();
            try
            {
                var transactions = await GetTransactionsFromFileAsync();
                // The amount string is parsed and divided by 100, e.g. "1999" becomes 19.99. A
                // non-numeric string makes decimal.Parse throw before anything is written, and
                // finally still releases the lock.
                transactions.Add(new PaidTRLTransaction
                                     {
                                         TerminalId = terminalId, 
                                         AuthKey = authKey, 
                                         TransactionId = transaction.RefId, 
                                         OrderNumber = transaction.InvNum,
                                         OrderId = orderId,
                                         Amount = decimal.Parse(transaction.Amount) / 100,
                                         LastFourPanDigits = string.Empty
                                     });

                var contentString = JsonConvert.SerializeObject(transactions, Formatting.Indented);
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
                // Matches both transaction id and order id; Find returns null when nothing
                // matches, Remove then removes nothing, and the file is rewritten with the same
                // list.
                var transactionForRemove = transactions.Find(t => t.TransactionId == transaction.Id && t.OrderId == orderId);
                transactions.Remove(transactionForRemove);
            
                var contentString = JsonConvert.SerializeObject(transactions, Formatting.Indented);
                // File.Create truncates, so the shorter list leaves no trailing text from the old
                // content.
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
        public async Task<string> GetTransactionIdAsync(Guid orderId)
        {
            // Returns an empty string when no entry exists for the order; otherwise returns the id
            // of the first entry in the file for it.
            PluginContext.Log.Info($"Get paid transaction id for order {orderId}");
            var transaction = await this.GetTransactionAsync(orderId);
            if (transaction == null)
            {
                PluginContext.Log.Warn("Transaction id not found");
                return string.Empty;
            }
            
            PluginContext.Log.Info("Transaction id found");
            return transaction.TransactionId;
        }

        /// <summary>
        /// Get paid transactions sum for terminal id async.
        /// </summary>
        /// <param name="terminalId">
        /// The terminal id.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<decimal> GetPaidTransactionsSumAsync(string terminalId)
        {
            PluginContext.Log.Info("Get paid transactions");
            // Entries whose terminal id does not match are skipped; with no matches the sum is 0.
            var paidTransactionsSum = (await this.GetTransactionsFromFileAsync()).Where(t => t.TerminalId == terminalId).Sum(s => s.Amount);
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
        public async Task<PaidTRLTransaction> GetTransactionAsync(Guid orderId)
        {
            var transactions = await this.GetTransactionsFromFileAsync();
            // Find returns the first matching entry in file order, i.e. the earliest one added for
            // that order.
            return transactions.Find(t => t.OrderId == orderId);
        }

        /// <summary>
        /// Builds a terminal id to auth key map: entries with a null or empty auth key are dropped,
        /// and each terminal takes the key of its first entry. Example: (T1, "a"), (T1, "b"), (T2,
        /// "") gives {T1: "a"}.
        /// </summary>
        public async Task<Dictionary<string, string>> GetTerminalsInfoForBatchSattlement()
        {
            var terminalsInfo = new Dictionary<string, string>();
            var terminalsGroups = (await this.GetTransactionsFromFileAsync()).Where(y => !string.IsNullOrEmpty(y.AuthKey)).GroupBy(x => x.TerminalId);
            foreach (var terminalGr in terminalsGroups)
            {
                // A group whose terminal id is null would make Dictionary.Add throw, since the key
                // cannot be null.
                terminalsInfo.Add(terminalGr.First().TerminalId, terminalGr.First().AuthKey);
            }

            return terminalsInfo;
        }

        /// <summary>
        /// The clear.
        /// </summary>
        public void Clear()
        {
            try
            {
                // Renames the file to "<name>_dd-MM-yyyy". If that fails, for example because an
                // archive for today already exists, it retries with an extra random suffix from
                // 10000 to 99999. The retry is not caught, so a missing cache file ends in an
                // exception to the caller.
                File.Move(this.cacheFilePath, this.cacheFilePath + $"_{DateTime.Now:dd-MM-yyyy}");
            }
            catch (Exception)
            {
                File.Move(this.cacheFilePath, this.cacheFilePath + $"_{DateTime.Now.ToString("dd-MM-yyyy")}_{new Random().Next(10000, 99999)}");
            }

            // After the rename the next read finds no file and creates an empty one, so the cache
            // starts over.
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
                        // Deletes an archive only if it was created more than five days before
                        // now, e.g. one created on day 1 at 10:00 goes on the first call after day
                        // 6 at 10:00.
                        if (File.GetCreationTime(oldFile).AddDays(5) < DateTime.Now)
                        {
                            File.Delete(oldFile);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure on one file is logged and the loop moves on to the remaining
                        // files.
                        PluginContext.Log.Warn(exception.Message ?? "");
                    }
                }
            }
            catch (Exception exception)
            {
                // Failure to list the folder is logged instead of thrown, so Clear still returns
                // normally after a successful rename.
                PluginContext.Log.Warn(exception.Message ?? "");
            }
        }

        /// <summary>
        /// Get transactions from file async.
        /// </summary>
        /// <returns>
        /// <see cref="Task"/>.
        /// </returns>
        private async Task<List<PaidTRLTransaction>> GetTransactionsFromFileAsync()
        {
            // Reads the whole file and deserializes it; an empty file deserializes to null, which
            // becomes an empty list.
            if (File.Exists(this.cacheFilePath))
            {
                string contentString;
                using (var cacheFileStream = File.OpenText(this.cacheFilePath))
                {
                    contentString = await cacheFileStream.ReadToEndAsync();
                }

                var transactions = JsonConvert.DeserializeObject<List<PaidTRLTransaction>>(contentString);
                return transactions ?? new List<PaidTRLTransaction>();
            }

            // A missing file is created empty, and the using closes the handle at once so the
            // later writes can open the file.
            using (File.Create(this.cacheFilePath))
            {
                return new List<PaidTRLTransaction>();
            }
        }
    }
}
