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
    public interface IIOSNativeInterface : INativeWebViewInterface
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
