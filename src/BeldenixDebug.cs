/*
 * Sends SDK messages to two places: when the diagnostic log is enabled it records each message
 * tagged "BELDENIX", and the Unity console prints it with a "[Beldenix]" prefix only when
 * BeldenixSDK.LogLevel is not below the message's level.
 */
using UnityEngine;
using static Beldenix.BeldenixDiagnosticLog;

namespace Beldenix
{
    public static class BeldenixDebug
    {
        public static void Log(string message)
        {            
            // While the diagnostic log is enabled, it receives every message. LogLevel filters only
            // the Unity console output.
            if (IsEnabled)
            {
                Info("BELDENIX", message);
            }

            if (BeldenixSDK.LogLevel < BeldenixLogLevel.Debug)
            {
                return;
            }
            Debug.Log("[Beldenix] " + message);
        }

        /// <summary>
        /// Follows the same pattern as Log, with the console threshold set to Warning.
        /// </summary>
        public static void LogWarning(string message)
        {            
            if (IsEnabled)
            {
                Warning("BELDENIX", message);
            }

            if (BeldenixSDK.LogLevel < BeldenixLogLevel.Warning)
            {
                return;
            }
            Debug.LogWarning("[Beldenix] " + message);
        }

        /// <summary>
        /// Follows the same pattern, with the console threshold set to Error.
        /// </summary>
        public static void LogError(string message)
        {            
            if (IsEnabled)
            {
                Error("BELDENIX", message);
            }

            if (BeldenixSDK.LogLevel < BeldenixLogLevel.Error)
            {
                return;
            }
            Debug.LogError("[Beldenix] " + message);
        }
    }
}
