using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// The two Plugin members exchange raw native function pointers as IntPtr. The requests return
    /// an id, and the answer arrives through the message callback under that id.
    /// </summary>
    public interface IAndroidNativeInterface
    {
        int AdvertisingIdentifier_request();

        IntPtr PluginGetUpdateTextureCallback();

        void PluginSetMessageCallback(IntPtr nativeMessageCallback);

        int UserAgent_request();
    }
}
