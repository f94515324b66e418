namespace Beldenix.Core.Native
{
    /// <summary>
    /// The iOS web view: the macOS one over the iOS plugin, with the plugin-wide web view settings.
    /// </summary>
    internal class IosWebView : MacWebView
    {
        public IosWebView(int width, int height) : base(MessageHandler.s_iosNativeInterface, width, height)
        {
        }

        /// <summary>
        /// Send
        /// </summary>
        internal static void Send(string message)
        {
            MessageHandler.s_iosNativeInterface.WebView_send(message);
        }

        /// <summary>
        /// Hands the option over to the plugin; it applies to web views created afterwards.
        /// </summary>
        internal static void SetOption(bool value)
        {
            MessageHandler.s_iosNativeInterface.WebView_setOption(value);
        }

        /// <summary>
        /// Hands the current WebViewFactory settings over to the plugin after they changed.
        /// </summary>
        internal static void Configure()
        {
            MessageHandler.s_iosNativeInterface.WebView_configure(WebViewFactory.MraidEnabled, WebViewFactory.LogEnabled, WebViewFactory.ConfigString);
        }

        /// <summary>
        /// SetEnabled
        /// </summary>
        internal static void SetEnabled(bool enabled)
        {
            MessageHandler.s_iosNativeInterface.WebView_setEnabled(enabled);
        }

        /// <summary>
        /// SetBool
        /// </summary>
        internal static void SetBool(string key, bool value)
        {
            MessageHandler.s_iosNativeInterface.WebView_setBool(key, value);
        }

        /// <summary>
        /// SetString
        /// </summary>
        internal static void SetString(string key, string value)
        {
            MessageHandler.s_iosNativeInterface.WebView_setString(key, value);
        }

        /// <summary>
        /// SetDouble (floats and ints are widened to it)
        /// </summary>
        internal static void SetDouble(string key, double value)
        {
            MessageHandler.s_iosNativeInterface.WebView_setDouble(key, value);
        }
    }
}
