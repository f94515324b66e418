using System;
using Beldenix.Extensions;
using UnityEngine;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// The Android web view: a web view of the Java plugin (com.beldenix.nativeplugin.WebTexture).
    /// Its page events come back through the native message handler as ("WebTexture", id, event),
    /// the event being "loaded", "error", "clickVisited" or "destroyed".
    /// </summary>
    internal class AndroidWebView : IAdWebView, INativeMessageHandler
    {
        private const string BridgeClass = "com.beldenix.nativeplugin.WebTexture";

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

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="width">Width of the page and of the texture</param>
        /// <param name="height">Height of the page and of the texture</param>
        /// <param name="webViewId">Id of a Java web view to take over, or -1 to create a new one</param>
        public AndroidWebView(int width, int height, int webViewId)
        {
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // The Java side picks the id, so registration can only follow this call. Replies wait
            // in the queue until pollMessages, so an early reply still finds the callback.
            this.webViewId = CallStatic<int>("create", width, height, webViewId);
            AndroidMessageHandler.RegisterReusableCallback("WebTexture", this.webViewId, this);
        }

        /// <summary>
        /// Send
        /// </summary>
        internal static void Send(string message)
        {
            CallStatic("send", message);
        }

        /// <summary>
        /// SetEnabled
        /// </summary>
        internal static void SetEnabled(bool enabled)
        {
            CallStatic("setEnabled", enabled);
        }

        /// <summary>
        /// SetBool
        /// </summary>
        internal static void SetBool(string key, bool value)
        {
            CallStatic("setBool", key, value);
        }

        /// <summary>
        /// SetString
        /// </summary>
        internal static void SetString(string key, string value)
        {
            CallStatic("setString", key, value);
        }

        /// <summary>
        /// SetDouble (floats and ints are widened to it)
        /// </summary>
        internal static void SetDouble(string key, double value)
        {
            CallStatic("setDouble", key, value);
        }

        /// <summary>
        /// Hands the current WebViewFactory settings over to the plugin after they changed.
        /// </summary>
        internal static void Configure()
        {
            CallStatic("configure", WebViewFactory.MraidEnabled, WebViewFactory.LogEnabled, WebViewFactory.ConfigString);
        }

        /// <summary>
        /// The plugin gives the page as an encoded image (null when there is nothing new), which
        /// replaces the texture's pixels. This happens only when asked, not every frame.
        /// </summary>
        public void Update()
        {
            if (!destroyed)
            {
                byte[] image = CallStatic<byte[]>("capture", webViewId);
                if (image != null)
                {
                    texture.LoadImage(image);
                }
            }
        }

        public void Destroy()
        {
            if (!destroyed)
            {
                CallStatic("destroy", webViewId);
                Release();
            }
        }

        public void SetUserAgent(string userAgent)
        {
            CallStatic("setUserAgent", webViewId, userAgent);
        }

        public void SetSkAdNetworkData(string skAdNetworkDataString)
        {
            CallStatic("setSkAdNetworkData", webViewId, skAdNetworkDataString);
        }

        public void LoadUrl(string url)
        {
            CallStatic("loadUrl", webViewId, url);
        }

        public void LoadHtml(string html)
        {
            CallStatic("loadHtml", webViewId, html);
        }

        public void SetViewable(bool viewable)
        {
            CallStatic("setViewable", webViewId, viewable);
        }

        public void Click(Vector2 point)
        {
            CallStatic("click", webViewId, point.x, point.y);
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
            AndroidMessageHandler.UnregisterReusableCallback(this);
            UnityEngine.Object.Destroy(texture);
            texture = null;
            DestroyEvent.SafeInvoke();
        }

        private static void CallStatic(string methodName, params object[] args)
        {
            using (AndroidJavaClass bridge = new AndroidJavaClass(BridgeClass))
            {
                bridge.CallStatic(methodName, args);
            }
        }

        private static ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
        {
            using (AndroidJavaClass bridge = new AndroidJavaClass(BridgeClass))
            {
                return bridge.CallStatic<ReturnType>(methodName, args);
            }
        }
    }
}
