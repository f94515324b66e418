/*
 * Tests BeldenixDownloader against the shared test server, giving each test its own cache folder
 * named by a fresh GUID. The first test takes one URL through an in-memory download, a cached
 * download, the cache queries, deletion and clearing. The second test has several callers ask for
 * one URL at the same moment. Downloader calls run through Task.Run or plain threads and are
 * waited on, so the test thread blocks until each result arrives.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Beldenix.Tests
{
    public class DownloaderTests
    {
        [Fact]
        public void DownloadsToMemoryAndToTheCacheThenQueriesDeletesAndClears()
        {
            string dir = Path.Combine(Path.GetTempPath(), "beldenix-test-cache-" + System.Guid.NewGuid().ToString("N"));
            BeldenixDownloader downloader = new BeldenixDownloader(dir);
            string url = TestHost.Server.BaseUrl + "/assets/banner-300x250.png?v=1";
            long size = new FileInfo(Path.Combine(TestHost.Inventory, "assets", "banner-300x250.png")).Length;

            // DownloadFile returns the bytes in memory and leaves nothing in the cache, as the
            // next assert checks.
            BeldenixDownloader.DownloadResult memory = Task.Run(() => downloader.DownloadFile(url)).Result;
            Assert.True(memory.Success);
            Assert.Equal(size, memory.Data.Length);
            Assert.False(downloader.IsUrlCached(url));

            float progress = 0f;
            // DownloadCompleteFile writes the file into the cache, keeps the URL's .png extension
            // and reports a final progress of 1.
            BeldenixDownloader.DownloadResult file = Task.Run(() => downloader.DownloadCompleteFile(url, p => progress = p)).Result;
            Assert.True(file.Success);
            Assert.Equal(1f, progress);
            Assert.Equal(".png", Path.GetExtension(file.FilePath));
            Assert.True(downloader.IsUrlCached(url));
            Assert.True(downloader.IsFileCached(Path.GetFileName(file.FilePath)));
            // The cache holds only this one file, so its size equals the asset's byte length.
            Assert.Equal(size, downloader.GetCacheSize());
            Assert.Equal(size, downloader.GetCachedUrlBytes(url).Length);

            Assert.True(downloader.DeleteCachedUrl(url));
            // A second delete of the same URL finds nothing and returns false.
            Assert.False(downloader.DeleteCachedUrl(url));
            Task.Run(() => downloader.DownloadCompleteFile(url)).Wait();
            // ClearCache returns the number of files it removed, here the one file downloaded
            // again just before.
            Assert.Equal(1, downloader.ClearCache());
            Assert.Equal(0, downloader.GetCacheSize());

            Assert.False(Task.Run(() => downloader.DownloadFile(TestHost.Server.BaseUrl + "/assets/missing.png")).Result.Success);
        }

        [Fact]
        public void CallersThatAskForOneUrlAtOnceAllGetItsResult()
        {
            BeldenixDownloader downloader = new BeldenixDownloader(Path.Combine(Path.GetTempPath(), "beldenix-test-cache-" + System.Guid.NewGuid().ToString("N")));
            // Each of the 50 rounds uses a new v value, so every round asks for a URL that is not
            // cached yet.
            for (int round = 0; round < 50; round++)
            {
                string url = TestHost.Server.BaseUrl + "/assets/banner-300x250.png?v=" + round;
                Task<BeldenixDownloader.DownloadResult>[] calls = new Task<BeldenixDownloader.DownloadResult>[8];
                using (Barrier start = new Barrier(calls.Length))
                {
                    Thread[] threads = new Thread[calls.Length];
                    for (int i = 0; i < calls.Length; i++)
                    {
                        int n = i;
                        // The Barrier releases all 8 threads together. Even-numbered threads call
                        // DownloadFile and odd-numbered threads call DownloadCompleteFile, all on
                        // the same URL.
                        threads[i] = new Thread(() => { start.SignalAndWait(); calls[n] = n % 2 == 0 ? downloader.DownloadFile(url) : downloader.DownloadCompleteFile(url); });
                        threads[i].Start();
                    }
                    // Joining the threads makes sure every slot of calls is set before WaitAll
                    // reads it.
                    foreach (Thread thread in threads)
                    {
                        thread.Join();
                    }
                }
                Assert.True(Task.WaitAll(calls, 10000));
                // Every caller must succeed, and the result's Error is used as the failure
                // message.
                Assert.All(calls, call => Assert.True(call.Result.Success, call.Result.Error));
            }
        }
    }
}
