using UnityEngine;
using static Beldenix.T3c8711f_37;

namespace Beldenix
{
    public static class BeldenixDebug
    {
        public static void Log(string message)
        {            
            // When P24 is set, M366 receives every message. LogLevel filters only the Unity
            // console output.
            if (P24)
            {
                M366("BELDENIX", message);
            }

            // Info messages need the most verbose level. Error messages pass at Error and every
            // level above it.
            if (BeldenixSDK.LogLevel < BeldenixLogLevel.Debug)
            {
                return;
            }
            Debug.Log("[Beldenix] " + message);
        }

        public static void LogWarning(string message)
        {            
            if (P24)
            {
                M367("BELDENIX", message);
            }

            if (BeldenixSDK.LogLevel < BeldenixLogLevel.Warning)
            {
                return;
            }
            Debug.LogWarning("[Beldenix] " + message);
        }

        public static void LogError(string message)
        {            
            if (P24)
            {
                M368("BELDENIX", message);
            }

            if (BeldenixSDK.LogLevel < BeldenixLogLevel.Error)
            {
                return;
            }
            Debug.LogError("[Beldenix] " + message);
        }
    }
}
