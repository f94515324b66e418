using System;
using UnityEngine;

namespace Beldenix.Core.Native
{
    internal interface INativeMessageHandler
    {
        void HandleNativeMessage(string message);
    }

    internal interface IAdWebView
    {
        /// <summary>
        /// Gets the texture to display the ad on.
        /// </summary>
        Texture2D Texture { get; }

        /// <summary>
        /// Event called when the page for the ad has completed loading and is ready to be shown.
        /// </summary>
        event Action PageLoadedEvent;

        /// <summary>
        /// Event called when the page for the ad failed to loading and will not display anything.
        /// </summary>
        event Action PageErrorEvent;

        /// <summary>
        /// Event called when the page for the ad has been clicked and the user has navigated to an external destination.
        /// </summary>
        event Action PageClickVisitedEvent;

        /// <summary>
        /// Event raised when the object is destroyed.
        /// </summary>
        event Action DestroyEvent;

        /// <summary>
        /// Method called once per frame to run any update logic that's needed.
        /// </summary>
        void Update();

        /// <summary>
        /// Method called when the object should be destroyed. This gives a chance for it to do any additional cleanup if necessary.
        /// </summary>
        void Destroy();

        void SetUserAgent(string userAgent);

        void SetSkAdNetworkData(string skAdNetworkDataString);

        void LoadUrl(string url);
        void LoadHtml(string html);
        void SetViewable(bool viewable);
        void Click(Vector2 point);
    }

    /// <summary>
    /// Picks the web view for the running platform. The native setting and messaging calls below
    /// reach a plugin only on iOS and Android and do nothing elsewhere.
    /// </summary>
    internal class WebViewFactory
    {
        internal static bool MraidEnabled = false;
        internal static bool LogEnabled = false;

        internal static string ConfigString = string.Empty;

        /// <summary>
        /// This is read each time an iOS web view is created, so a change affects only web views
        /// created afterwards.
        /// </summary>
        internal static bool IosOption = true;

        public static IAdWebView Create(int width, int height)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    // The current option is handed over before the web view is constructed.
                    IosWebView.SetOption(IosOption);
                    return new IosWebView(width, height);
                case RuntimePlatform.Android:
                    return new AndroidWebView(width, height, -1);
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    return new MacWebView(width, height);
                // Any platform other than iOS, Android and macOS gets this web view.
                default:
                    return new FallbackWebView(width, height);
            }
        }

        /// <summary>
        /// Each flag is prepended, so with both enabled the log flag comes first:
        /// "window.BELDENIX_LOG=true;window.BELDENIX_MRAID=true;" + html. With both disabled the
        /// input is returned unchanged.
        /// </summary>
        internal static string InjectGlobals(string html)
        {
            if (MraidEnabled)
            {
                html = "window.BELDENIX_MRAID=true;" + html;
            }
            if (LogEnabled)
            {
                html = "window.BELDENIX_LOG=true;" + html;
            }
            return html;
        }

        internal static void SetIosOption(bool value)
        {
            IosOption = value;
        }

        /// <summary>
        /// The platform refresh runs only when at least one value actually differs, so repeating
        /// the same settings makes no native call.
        /// </summary>
        internal static void Configure(bool mraidEnabled, bool logEnabled, string configString)
        {
            var changed = false;
            if (MraidEnabled != mraidEnabled)
            {
                changed = true;
                MraidEnabled = mraidEnabled;
            }
            if (LogEnabled != logEnabled)
            {
                changed = true;
                LogEnabled = logEnabled;
            }
            // The check uses the raw argument but stores null as empty. A null argument therefore
            // never equals the stored value and always counts as a change.
            if (ConfigString != configString)
            {
                changed = true;
                ConfigString = configString ?? string.Empty;
            }
            if (changed)
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.IPhonePlayer:
                        IosWebView.Configure();
                        break;
                    case RuntimePlatform.Android:
                        AndroidWebView.Configure();
                        break;
                }
            }
        }

        /// <summary>
        /// Does nothing on platforms other than iOS and Android.
        /// </summary>
        internal static void Send(string message)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    IosWebView.Send(message);
                    break;
                case RuntimePlatform.Android:
                    AndroidWebView.Send(message);
                    break;
            }
        }

        /// <summary>
        /// Does nothing on platforms other than iOS and Android.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    IosWebView.SetEnabled(enabled);
                    break;
                case RuntimePlatform.Android:
                    AndroidWebView.SetEnabled(enabled);
                    break;
            }
        }

        public static void SetBool(string key, bool value)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    IosWebView.SetBool(key, value);
                    break;
                case RuntimePlatform.Android:
                    AndroidWebView.SetBool(key, value);
                    break;
            }
        }

        public static void SetString(string key, string value)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    IosWebView.SetString(key, value);
                    break;
                case RuntimePlatform.Android:
                    AndroidWebView.SetString(key, value);
                    break;
            }
        }

        public static void SetDouble(string key, double value)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    IosWebView.SetDouble(key, value);
                    break;
                case RuntimePlatform.Android:
                    AndroidWebView.SetDouble(key, value);
                    break;
            }
        }

        /// <summary>
        /// Widened to double, so the native side receives a single numeric type for all numbers.
        /// The widening loses no precision.
        /// </summary>
        public static void SetFloat(string key, float value)
        {
            SetDouble(key, value);
        }

        /// <summary>
        /// Every int converts to double exactly.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            SetDouble(key, value);
        }
    }
}
