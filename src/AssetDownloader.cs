namespace Beldenix
{
    internal static class AssetDownloader
    {
        /// <summary>
        /// The type of BeldenixAdAsset._downloadRequest, which nothing sets or reads.
        /// </summary>
        internal sealed class DownloadRequest
        {
        }
    }
}
