using System;
using UnityEngine;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// The macOS plugin's side of the native layer, handed in through MessageHandler.setCallback_Mac.
    /// Requests that answer later return an id, and the answer arrives through the message callback
    /// under that id.
    /// </summary>
    public interface IMacNativeInterface : INativeWebViewInterface
    {
        int AdvertisingIdentifier_request();

        void PluginSetMessageCallback(IntPtr nativeMessageCallback);

        int UserAgent_request();
    }
}
