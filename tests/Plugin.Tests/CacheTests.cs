/*
 * Exercises the paid-transaction cache against the file it actually writes. The constructor builds
 * a host first, and the third test then reads the storage folder through
 * PluginContext.Integration. The constructor takes the shared instance from GetInstance and reads
 * its private file path by reflection, so the tests can tamper with that file directly. One test
 * corrupts the file and then restores it. One adds from many tasks at once. One plants aged files
 * before asking the cache to clear them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LormeDor.Front.DejavooSpinIntegration.Cache;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;
using Resto.Front.Api;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>The paid-transaction cache file that voids, tips and the Z-report rest on.</summary>
    public class CacheTests
    {
        private readonly PaidTransactionCache cache;
        private readonly string cacheFile;

        public CacheTests()
        {
            HostTests.NewHost(HostTests.Data(), new StringWriter());
            cache = PaidTransactionCache.GetInstance();
            // cacheFilePath is a private instance field, so reflection is the only way to reach
            // it. If the field is renamed, GetField returns null and the constructor fails with a
            // NullReferenceException.
            cacheFile = (string)typeof(PaidTransactionCache).GetField("cacheFilePath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cache);
        }

        [Fact]
        public void UnreadableFileDoesNotBlockLaterCalls()
        {
            var content = File.Exists(cacheFile) ? File.ReadAllText(cacheFile) : "[]";
            // The text opens an array and an object that never close, so reading the file must
            // fail. ThrowsAny accepts whatever exception type that failure raises.
            File.WriteAllText(cacheFile, "[{");
            Assert.ThrowsAny<Exception>(() => cache.GetTransactionAsync(Guid.NewGuid()).GetAwaiter().GetResult());

            // The earlier content goes back first, so tests that share this file see their entries
            // again. The five-second wait turns a cache left blocked by the failed read into a
            // failure instead of a hang.
            File.WriteAllText(cacheFile, content);
            Assert.True(cache.GetTransactionAsync(Guid.NewGuid()).Wait(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void ConcurrentAddsKeepEveryTransaction()
        {
            var orders = Enumerable.Range(0, 12).Select(_ => Guid.NewGuid()).ToList();

            // Twelve adds with distinct order ids run on the thread pool at once, and all must
            // finish within 30 seconds. Each id must then still be found, so an add that rewrote
            // the file from a stale copy would make this fail.
            Assert.True(Task.WaitAll(orders.Select(id => Task.Run(() => cache.AddTransactionAsync(
                new ResponseTransaction { Id = id.ToString(), AdditionalData = "Amount=0.00" }, id))).ToArray(), TimeSpan.FromSeconds(30)));

            foreach (var id in orders)
            {
                var found = cache.GetTransactionAsync(id);
                Assert.True(found.Wait(TimeSpan.FromSeconds(5)));
                Assert.NotNull(found.Result);
            }
        }

        [Fact]
        public void OldFileCleanupKeepsTheLiveCacheFiles()
        {
            var dir = PluginContext.Integration.GetDataStorageDirectoryPath();
            var live = Path.Combine(dir, "paidTRLTransactionsCache.json");
            var archived = Path.Combine(dir, "paidTransactionsCache.json_01-12-2026");
            foreach (var file in new[] { live, archived })
            {
                File.WriteAllText(file, "[]");
                // Both files are back-dated six days in creation and write time alike. Age
                // therefore cannot tell them apart; only the name decides which one the cleanup
                // removes.
                File.SetCreationTime(file, DateTime.Now.AddDays(-6));
                File.SetLastWriteTime(file, DateTime.Now.AddDays(-6));
            }

            cache.DeleteOldFiles();

            Assert.True(File.Exists(live));
            Assert.False(File.Exists(archived));
        }
    }
}
