using System;
using Beldenix.Extensions;
using UnityEngine;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// The macOS web view: a web view of the macOS plugin that draws its page into Texture. Its
    /// page events come back through the native message handler as ("WebView", id, event). The iOS
    /// web view is the same over the iOS plugin.
    /// </summary>
    internal class MacWebView : IAdWebView, INativeMessageHandler
    {
        private readonly INativeWebViewInterface plugin;
        private int webViewId;
        private Texture2D texture;
        private bool destroyed;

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

        public MacWebView(int width, int height) : this(MessageHandler.s_macNativeInterface, width, height)
        {
        }

        protected MacWebView(INativeWebViewInterface plugin, int width, int height)
        {
            this.plugin = plugin;
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            webViewId = plugin.WebView_create(width, height);
            DisposableMessageHandler.RegisterReusableCallback("WebView", webViewId, this);
        }

        /// <summary>
        /// The page is drawn into the texture only when asked, not every frame.
        /// </summary>
        public void Update()
        {
            if (!destroyed)
            {
                plugin.WebView_update(webViewId, texture);
            }
        }

        public void Destroy()
        {
            if (!destroyed)
            {
                plugin.WebView_destroy(webViewId);
                Release();
            }
        }

        public void SetUserAgent(string userAgent)
        {
            plugin.WebView_setUserAgent(webViewId, userAgent);
        }

        public void SetSkAdNetworkData(string skAdNetworkDataString)
        {
            plugin.WebView_setSkAdNetworkData(webViewId, skAdNetworkDataString);
        }

        public void LoadUrl(string url)
        {
            plugin.WebView_loadUrl(webViewId, url);
        }

        public void LoadHtml(string html)
        {
            plugin.WebView_loadHtml(webViewId, html);
        }

        public void SetViewable(bool viewable)
        {
            plugin.WebView_setViewable(webViewId, viewable);
        }

        public void Click(Vector2 point)
        {
            plugin.WebView_click(webViewId, point.x, point.y);
        }

        /// <summary>
        /// Page events of this web view, reached from pollMessages on the main thread.
        /// </summary>
        public void HandleNativeMessage(string message)
        {
            switch (message)
            {
                case "loaded":
                    PageLoadedEvent.SafeInvoke();
                    break;
                case "error":
                    PageErrorEvent.SafeInvoke();
                    break;
                case "clickVisited":
                    PageClickVisitedEvent.SafeInvoke();
                    break;
                case "destroyed":
                    // The plugin dropped the web view by itself.
                    if (!destroyed)
                    {
                        Release();
                    }
                    break;
            }
        }

        private void Release()
        {
            destroyed = true;
            DisposableMessageHandler.UnregisterReusableCallback(this);
            UnityEngine.Object.Destroy(texture);
            texture = null;
            DestroyEvent.SafeInvoke();
        }
    }
}
