/*
 * Loads a banner creative either as an image texture or as HTML content in a web view, and exposes
 * the result through CurrentTexture. LoadFromUrl and LoadFromHtml store the creative and call
 * Load, which picks LoadImageRoutine for IMAGE banners with a URL or LoadWebview for HTML banners;
 * both paths end in BannerLoadedEvent or BannerErrorEvent. The web view's events are forwarded as
 * loaded, error, click-visited and became-invalid events. isLoading and isUpdated are reset on
 * each web view load and gate UpdateWebview, so the web view is refreshed only after its page has
 * loaded.
 */
using Beldenix.AdRetrieveAPI;
using Beldenix.Core.Native;
using Beldenix.Core.JSON;
using Beldenix.Network;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Beldenix.Extensions;

namespace Beldenix {
    public sealed class BeldenixBannerAd {

        /// <summary>
        /// Wraps bare HTML fragments with UTF-8, a viewport at device width, no scrolling and no
        /// default margins or padding.
        /// </summary>
        internal const string HtmlHeader = "<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><meta name = \"viewport\" content=\"width=device-width, initial-scale=1.0\"><style> html { overflow-x: hidden; overflow-y: hidden; } * { margin:0; padding:0; } </style></head><body>";
        internal const string HtmlFooter = "</body></html>";

        internal IAdWebView webview;
        /// <summary>
        /// Size the current web view was created with, compared with width and height to decide
        /// whether the web view can be reused.
        /// </summary>
        internal int webviewWidth;
        internal int webviewHeight;
        
        internal Texture2D texture;
        internal string url;
        internal string html;
        /// <summary>
        /// True from LoadWebviewContent until the page loads or fails; UpdateWebview does nothing
        /// in the meantime.
        /// </summary>
        internal bool isLoading;

        /// <summary>
        /// Set by the first UpdateWebview after a load, so unforced updates happen once per load.
        /// </summary>
        internal bool isUpdated;
        internal CreativeType bannerType;
        internal int width;
        internal int height;

        internal BeldenixSkAdNetwork skAdNetwork;

        internal BeldenixBannerAd() {
        }

        internal event Action BannerLoadedEvent;
        internal event Action BannerErrorEvent;
        internal event Action BannerBecameInvalidEvent;
        internal event Action BannerHtmlClickVisited;

        /// <summary>
        /// Returns null while loading, or when the source for the banner's type is absent, for
        /// example an IMAGE banner whose texture failed to load.
        /// </summary>
        internal Texture CurrentTexture {
            get {
                if (bannerType == CreativeType.IMAGE && texture != null)
                {
                    return texture;
                }
                else if (bannerType == CreativeType.HTML && webview != null)
                {
                    return webview.Texture;
                }
                else
                {
                    // Probably still loading. Just return empty image.
                    return null;
                }
            }
        }

        internal void Clear() {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }

            texture = null;

            DestroyWebview();
        }

        /// <summary>
        /// Handlers are removed before Destroy, so OnWebviewDestroyed does not fire for a web view
        /// that this banner destroys itself.
        /// </summary>
        internal void DestroyWebview() {
            if (webview != null)
            {
                webview.PageLoadedEvent -= OnPageLoaded;
                webview.PageErrorEvent -= OnPageError;
                webview.PageClickVisitedEvent -= OnPageClickVisited;
                webview.DestroyEvent -= OnWebviewDestroyed;
                webview.Destroy();
                webview = null;
            }
        }

        /// <summary>
        /// Example: after a load finishes, UpdateWebview(false) refreshes once and sets isUpdated,
        /// and further unforced calls do nothing until the next load resets it; UpdateWebview(true)
        /// refreshes on every call while the page is not loading.
        /// </summary>
        internal void UpdateWebview(bool force) {
            if (webview != null)
            {
                if (IsHtml() == true)
                {
                    if (isLoading == false)
                    {
                        if (isUpdated == false || force == true)
                        {
                            isUpdated = true;
                            webview.Update();
                        }
                    }
                }
            }
        }

        internal void LoadFromUrl(string url, CreativeType type, int width, int height) {
            this.url = url;
            // Clearing html makes LoadWebviewContent load the URL.
            this.html = null;
            this.bannerType = type;
            this.width = width;
            this.height = height;
            Load();
        }

        internal void LoadFromHtml(string html, CreativeType type, int width, int height) {
            // Because url is cleared, an IMAGE type given here always ends in the error event.
            this.url = null;
            this.html = html;
            this.bannerType = type;
            this.width = width;
            this.height = height;
            Load();
        }

        internal void Load() {
            if (bannerType == CreativeType.IMAGE && string.IsNullOrEmpty(url) == false)
            {
                BeldenixSDK.ContentManager.StartCoroutine(LoadImageRoutine());
            }
            else if (bannerType == CreativeType.HTML)
            {
                LoadWebview();
            }
            else 
            {
                // Also reached by an IMAGE banner without a URL; here the error event is raised
                // synchronously, unlike on the coroutine path.
                InvokeBannerError();
            }
        }

        internal bool IsHtml() {
            return (bannerType == CreativeType.HTML);
        }

        private IEnumerator LoadImageRoutine() {

            if (BeldenixSDK.IsAssetUrlAllowed(url) == false)
            {
                BeldenixDebug.Log("Banner image asset url not allowed: " + url);
                InvokeBannerError();
                yield break;
            }

            // The second argument requests a non-readable texture, so its pixel data is not kept
            // for CPU access.
            using (UnityWebRequest webRequestTexture = UnityWebRequestTexture.GetTexture(url, true))
            {
                yield return webRequestTexture.SendWebRequest();

                if (webRequestTexture.isHttpError == false && webRequestTexture.isNetworkError == false)
                {
                    // A reload frees the texture from the previous load first.
                    if (texture != null)
                    {
                        UnityEngine.Object.Destroy(texture);
                    }

                    texture = DownloadHandlerTexture.GetContent(webRequestTexture);

                    if (texture != null)
                    {

                        // When DecodeBannerTexturesAsRgba32 is set, the raw downloaded bytes are decoded again into an
                        // RGBA32 texture without mipmaps, and the first texture is freed.
                        if (BeldenixSDK.DecodeBannerTexturesAsRgba32)
                        {
                            Texture2D tempTexture = texture;
                            // The width and height are read from the downloaded texture, so that
                            // texture is freed only after this one exists.
                            texture = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                            texture.LoadImage(webRequestTexture.downloadHandler.data);

                            UnityEngine.Object.Destroy(tempTexture);
                            tempTexture = null;
                        }

                        InvokeBannerLoaded();
                    }
                    else
                    {
                        BeldenixDebug.LogError("Error while loading asset: invalid data (" + url + ")");
                        InvokeBannerError();
                    }
                }
                else
                {
                    BeldenixDebug.LogError("Error while loading asset: " + webRequestTexture.error + " (" + url + ")");
                    InvokeBannerError();
                }
            }
        }

        /// <summary>
        /// An existing web view is normally reused at its original size. With RecreateWebviewOnSizeMismatch set, it is
        /// rebuilt when the requested size differs.
        /// </summary>
        public void LoadWebview() {
            // Example: if a web view was made at 320x50 and a new load asks for 300x250, it is
            // destroyed and recreated at 300x250 when the setting is on, but it keeps rendering at
            // 320x50 when the setting is off.
            if (webview != null)
            {
                if (BeldenixSDK.RecreateWebviewOnSizeMismatch == true)
                {
                    // Check if existing webview is same size
                    if (this.webviewWidth != this.width || this.webviewHeight != this.height)
                    {
                        // Not same, so destory
                        DestroyWebview();
                    }
                }
            }

            // Create new webview
            if (webview == null)
            {
                // Recorded here so the next LoadWebview can detect a size change.
                this.webviewWidth = this.width;
                this.webviewHeight = this.height;

                webview = WebViewFactory.Create(this.width, this.height);

                // User agent and event handlers are set once per web view; DestroyWebview removes
                // the same four handlers.
                webview.SetUserAgent(BeldenixSDK.UserAgent);

                webview.PageLoadedEvent += OnPageLoaded;
                webview.PageErrorEvent += OnPageError;
                webview.PageClickVisitedEvent += OnPageClickVisited;
                webview.DestroyEvent += OnWebviewDestroyed;
            }

            // Runs for both new and reused web views.
            LoadWebviewContent();
        }

        private void LoadWebviewContent() {
            // Reset on every load so UpdateWebview waits for the new page and then refreshes once.
            this.isLoading = true;
            this.isUpdated = false;

            // Load the HTML or URL
            if (string.IsNullOrEmpty(html) == false)
            {
                string content = html;
                // TrimStart with an empty array trims whitespace, and lowercasing makes the test
                // case-insensitive. Example: "<div>ad</div>" is wrapped in the header and footer,
                // while "  <HTML><body>" is loaded as it is.
                if (content.ToLower().TrimStart(new char[0]).StartsWith("<!doctype html>") == false && content.ToLower().TrimStart(new char[0]).StartsWith("<html") == false)
                {
                    content = HtmlHeader + content + HtmlFooter;
                }

                webview.LoadHtml(content);
            }
            else
            {
                webview.LoadUrl(url);
            }

            // The call is made on every load, with null when this banner has no SKAdNetwork data.
            if (skAdNetwork != null)
            {
                webview.SetSkAdNetworkData(skAdNetwork.Packed);
            }
            else
            {
                webview.SetSkAdNetworkData(null);
            }
        }

        private void OnPageLoaded() {
            // Clearing isLoading lets UpdateWebview refresh the new page.
            this.isLoading = false;
            InvokeBannerLoaded();
        }

        private void OnPageError() {
            BeldenixDebug.LogError("Page error (url: " + url + ")");
            // Cleared on error as well, so a failed page no longer blocks UpdateWebview.
            this.isLoading = false;
            InvokeBannerError();
        }

        private void OnPageClickVisited() {
            InvokeBannerHtmlClickVisited();
        }

        private void OnWebviewDestroyed() {
            // Raised without changing the webview field or isLoading.
            BannerBecameInvalidEvent.SafeInvoke();
        }

        // Invokers

        private void InvokeBannerLoaded() {
            BannerLoadedEvent.SafeInvoke();
        }

        private void InvokeBannerError() {
            BannerErrorEvent.SafeInvoke();
        }

        private void InvokeBannerHtmlClickVisited() {
            BannerHtmlClickVisited.SafeInvoke();
        }

        // Other
        internal void SetViewable() {
            // Image banners have no web view to notify, so only HTML banners are marked viewable.
            if (IsHtml() == true)
            {
                if (webview != null)
                {
                    webview.SetViewable(true);
                }
            }
        }
    }
}
