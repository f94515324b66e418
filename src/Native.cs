using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Device facts for the User-Agent header of asset requests.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// The device user agent, as BeldenixSDK.UserAgent holds it.
        /// </summary>
        internal static string UserAgent()
        {
            return BeldenixSDK.UserAgent;
        }

        /// <summary>
        /// The platform the game runs on as text, e.g. "Android" or "LinuxPlayer".
        /// </summary>
        internal static string Platform()
        {
            return Application.platform.ToString();
        }
    }
}
