namespace Beldenix.Core.Native
{
    /// <summary>
    /// Calls of the SDK's own API on the iOS plugin
    /// </summary>
    internal class BeldenixAPI_iOS
    {
        /// <summary>
        /// Ask the iOS plugin whether an ad asset may be loaded from this URL
        /// </summary>
        /// <param name="url">URL of the asset</param>
        /// <returns>True if the plugin allows the URL</returns>
        public static bool BeldenixCheckAssetUrl(string url)
        {
            return MessageHandler.s_iosNativeInterface.BeldenixAPI_checkAssetUrl(url);
        }
    }
}
