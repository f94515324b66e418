using System;
using UnityEngine;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// The iOS plugin's side of the native layer, handed in through MessageHandler.setCallback_IOS.
    /// Strings come back as native pointers (IntPtr) that the callers read with
    /// Marshal.PtrToStringAnsi; a null pointer stands for no value. Requests that answer later
    /// return an id, and the answer arrives through the message callback under that id.
    /// </summary>
    public interface IIOSNativeInterface
    {
        void AdPresenter_presentURL(string urlString, string originalString);

        int AdvertisingIdentifier_request(bool canRequest);

        float Audio_requestAudioVolume();

        /// <summary>
        /// Whether the plugin allows an ad asset to be loaded from this URL.
        /// </summary>
        bool BeldenixAPI_checkAssetUrl(string url);

        void PluginSetMessageCallback(IntPtr nativeMessageCallback);

        IntPtr SKAdNetwork_getAdNetworkIds();

        IntPtr TCF_getConsentString();

        int UserAgent_request();

        IntPtr VendorIdentifier_getIdentifier();

        /// <summary>
        /// Creates a web view of the given size and returns its id. Its page events arrive through
        /// the message callback as ("WebView", id, event), the event being "loaded", "error",
        /// "clickVisited" or "destroyed".
        /// </summary>
        int WebView_create(int width, int height);

        void WebView_loadUrl(int webViewId, string url);

        void WebView_loadHtml(int webViewId, string html);

        void WebView_setUserAgent(int webViewId, string userAgent);

        void WebView_setSkAdNetworkData(int webViewId, string skAdNetworkData);

        void WebView_setViewable(int webViewId, bool viewable);

        /// <summary>
        /// The point is the one the placement's tap gives to IAdWebView.Click.
        /// </summary>
        void WebView_click(int webViewId, float x, float y);

        /// <summary>
        /// Draws the current page into the web view's texture.
        /// </summary>
        void WebView_update(int webViewId, Texture2D texture);

        void WebView_destroy(int webViewId);

        /// <summary>
        /// Hands a message to the web views' pages.
        /// </summary>
        void WebView_send(string message);

        /// <summary>
        /// WebViewFactory.IosOption, handed over before each web view is created.
        /// </summary>
        void WebView_setOption(bool value);

        /// <summary>
        /// The settings of WebViewFactory.Configure, handed over again whenever one changes.
        /// </summary>
        void WebView_configure(bool mraidEnabled, bool logEnabled, string configString);

        void WebView_setEnabled(bool enabled);

        void WebView_setBool(string key, bool value);

        void WebView_setString(string key, string value);

        void WebView_setDouble(string key, double value);
    }
}
