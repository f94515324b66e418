using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// Both members exchange raw native function pointers as IntPtr.
    /// </summary>
    public interface IAndroidNativeInterface
    {
        IntPtr PluginGetUpdateTextureCallback();

        void PluginSetMessageCallback(IntPtr nativeMessageCallback);
    }
}
