namespace Beldenix.Core.Native
{
    /// <summary>
    /// The iOS web view: the macOS one over the iOS plugin, with the plugin-wide web view settings.
    /// </summary>
    internal class T3c8711f_92 : T3c8711f_98
    {
        public T3c8711f_92(int width, int height) : base(MessageHandler.s_iosNativeInterface, width, height)
        {
        }

        /// <summary>
        /// Send
        /// </summary>
        internal static void M523(string message)
        {
            MessageHandler.s_iosNativeInterface.WebView_send(message);
        }

        /// <summary>
        /// Hands the option over to the plugin; it applies to web views created afterwards.
        /// </summary>
        internal static void M524(bool value)
        {
            MessageHandler.s_iosNativeInterface.WebView_setOption(value);
        }

        /// <summary>
        /// Hands the current WebViewFactory settings over to the plugin after they changed.
        /// </summary>
        internal static void M525()
        {
            MessageHandler.s_iosNativeInterface.WebView_configure(WebViewFactory.MraidEnabled, WebViewFactory.LogEnabled, WebViewFactory.ConfigString);
        }

        /// <summary>
        /// SetEnabled
        /// </summary>
        internal static void M526(bool enabled)
        {
            MessageHandler.s_iosNativeInterface.WebView_setEnabled(enabled);
        }

        /// <summary>
        /// SetBool
        /// </summary>
        internal static void M527(string key, bool value)
        {
            MessageHandler.s_iosNativeInterface.WebView_setBool(key, value);
        }

        /// <summary>
        /// SetString
        /// </summary>
        internal static void M528(string key, string value)
        {
            MessageHandler.s_iosNativeInterface.WebView_setString(key, value);
        }

        /// <summary>
        /// SetDouble (floats and ints are widened to it)
        /// </summary>
        internal static void M529(string key, double value)
        {
            MessageHandler.s_iosNativeInterface.WebView_setDouble(key, value);
        }
    }
}
