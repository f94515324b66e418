using System.Net.Http;
using System.Threading;

namespace Beldenix
{
    /// <summary>
    /// One HttpClient shared by every BeldenixDownloader, so connections are reused.
    /// </summary>
    internal static class BeldenixHttpSingleton
    {
        /// <summary>
        /// No client-wide timeout: each download sets its own through its cancellation token, and
        /// one started without a timeout is stopped only by CancelAllDownloads.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        internal static HttpClient Client
        {
            get { return client; }
        }
    }
}
