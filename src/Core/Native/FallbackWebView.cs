using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Beldenix.Extensions;
using UnityEngine;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// The web view of every platform without a native web view plugin. It renders nothing: it
    /// keeps the page (the HTML given, or the one fetched over HTTP), reports loaded or error, and
    /// gives a blank texture of its size. A click opens the page's first link. Every page event is
    /// raised on the main thread through BeldenixMainThreadDispatcher, never from inside the call
    /// that caused it.
    /// </summary>
    internal class FallbackWebView : IAdWebView
    {
        private static readonly Regex firstLink = new Regex("<a\\s[^>]*?href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);

        private Texture2D texture;
        private string page;
        private string pageUrl;
        private string userAgent;
        private string skAdNetworkData;
        private bool viewable;
        private bool destroyed;

        /// <summary>
        /// Counts the loads, so that the result of a load that a newer one replaced is dropped.
        /// </summary>
        private int loadCount;

        public Texture2D Texture
        {
            get
            {
                return texture;
            }
        }

        public event Action PageLoadedEvent;
        public event Action PageErrorEvent;
        public event Action PageClickVisitedEvent;
        public event Action DestroyEvent;

        public FallbackWebView(int width, int height)
        {
            texture = new Texture2D(width, height);
        }

        /// <summary>
        /// There is no renderer, so the texture stays blank.
        /// </summary>
        public void Update()
        {
        }

        public void Destroy()
        {
            if (destroyed)
            {
                return;
            }
            destroyed = true;
            // Any load still running is dropped.
            loadCount++;
            UnityEngine.Object.Destroy(texture);
            texture = null;
            page = null;
            DestroyEvent.SafeInvoke();
        }

        public void SetUserAgent(string userAgent)
        {
            this.userAgent = userAgent;
        }

        public void SetSkAdNetworkData(string skAdNetworkDataString)
        {
            skAdNetworkData = skAdNetworkDataString;
        }

        public void SetViewable(bool viewable)
        {
            this.viewable = viewable;
        }

        public void LoadHtml(string html)
        {
            int load = ++loadCount;
            page = null;
            pageUrl = null;
            BeldenixMainThreadDispatcher.Enqueue(() => OnPageLoaded(load, html, null));
        }

        /// <summary>
        /// Fetches the page on a background task with the user agent set so far; an unreadable URL,
        /// a failed request or a status other than 2xx reports an error.
        /// </summary>
        public void LoadUrl(string url)
        {
            int load = ++loadCount;
            page = null;
            pageUrl = null;
            string agent = userAgent;
            Task.Run(async () =>
            {
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        if (!string.IsNullOrEmpty(agent))
                        {
                            request.Headers.TryAddWithoutValidation("User-Agent", agent);
                        }
                        using (HttpResponseMessage response = await BeldenixHttpSingleton.Client.SendAsync(request))
                        {
                            response.EnsureSuccessStatusCode();
                            string html = await response.Content.ReadAsStringAsync();
                            BeldenixMainThreadDispatcher.Enqueue(() => OnPageLoaded(load, html, url));
                        }
                    }
                }
                catch (Exception e)
                {
                    string reason = e.Message;
                    BeldenixMainThreadDispatcher.Enqueue(() => OnPageError(load, url, reason));
                }
            });
        }

        /// <summary>
        /// Opens the first link of the page, relative links taken from the page's URL, then reports
        /// the visit. A page without a link, or no page, ignores the click.
        /// </summary>
        public void Click(Vector2 point)
        {
            if (destroyed || page == null)
            {
                return;
            }
            Match match = firstLink.Match(page);
            if (!match.Success)
            {
                return;
            }
            string link = WebUtility.HtmlDecode(match.Groups[1].Value).Trim();
            Uri absolute;
            if (pageUrl != null && Uri.TryCreate(new Uri(pageUrl), link, out absolute))
            {
                link = absolute.ToString();
            }
            if (link.Length == 0)
            {
                return;
            }
            OpenUrl.Open(link, skAdNetworkData);
            int load = loadCount;
            BeldenixMainThreadDispatcher.Enqueue(() =>
            {
                if (load == loadCount)
                {
                    PageClickVisitedEvent.SafeInvoke();
                }
            });
        }

        private void OnPageLoaded(int load, string html, string url)
        {
            if (load != loadCount)
            {
                return;
            }
            page = html ?? string.Empty;
            pageUrl = url;
            PageLoadedEvent.SafeInvoke();
        }

        private void OnPageError(int load, string url, string reason)
        {
            if (load != loadCount)
            {
                return;
            }
            BeldenixDebug.LogWarning("Web view could not load " + url + ": " + reason);
            PageErrorEvent.SafeInvoke();
        }
    }
}
