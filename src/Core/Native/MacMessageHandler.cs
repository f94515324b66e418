using System;
using System.Runtime.InteropServices;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// macOS native message handler. This class listens for messages sent by the macOS plugin
    /// and sends them on to the relevant handler
    /// </summary>
    internal class MacMessageHandler : DisposableMessageHandler
    {
        /// <summary>
        /// Register the message handler as a plugin
        /// </summary>
        override public void Register()
        {
            // Needs setCallback_Mac to have run first, since s_macNativeInterface stays null
            // until then. Without the plugin (e.g. in the editor) nothing can send messages, so
            // there is nothing to register.
            if (MessageHandler.s_macNativeInterface == null)
            {
                return;
            }
            MessageHandler.s_macNativeInterface.PluginSetMessageCallback(Marshal.GetFunctionPointerForDelegate(s_dispatchMessage));
        }
    }
}
