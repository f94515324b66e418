/*
 * Holds one ad response as plain serializable fields: asset and media details, size, refresh
 * interval, click target, tracking URL lists for each event, optional SKAdNetwork attribution, an
 * ad signature and a message/error pair. The attribution object can be flattened into a single
 * string through Packed.
 */
using System;
using System.Collections.Generic;

namespace Beldenix
{
    [Serializable]
    public class BeldenixAdResponse
    {
        /* ad content data */
        public string mediaType;
        public string assetUrl;
        public string companionAssetUrl;
        public string assetContent;
        public string assetContentType;
        public double assetDuration;
        public int refreshInterval;
        public int width;
        public int height;
        public string clickUrl;
        public string lineItemType;

        /* tracking */
        public List<string> trackingLoadedUrls;
        public List<string> trackingVisibleUrls;
        public List<string> trackingViewableUrls;
        public List<string> trackingClickedUrls;
        public List<string> trackingStartUrls;
        public List<string> trackingFirstQuartileUrls;
        public List<string> trackingMidPointUrls;
        public List<string> trackingThirdQuartileUrls;
        public List<string> trackingCompleteUrls;

        /* SKAdNetwork attribution */
        public BeldenixSkAdNetwork skAdNetwork;
        public string adSign;

        /* success/error */
        public string message;
        public string error;
    }
    
    [Serializable]
    public class BeldenixSkAdNetwork
    {
        public string version;
        public string network;
        public string campaign;
        public string destinationApp;
        public string nonce;
        public string sourceApp;
        public string timestamp;
        public string signature;

        /// <summary>
        /// Joins all eight fields with "$" in this fixed order; if any one is null the result is
        /// null, while empty strings still join, so an empty nonce gives two adjacent separators.
        /// </summary>
        public string Packed
        {
            get
            {
                if (version != null && network != null && campaign != null && destinationApp != null && nonce != null && sourceApp != null && timestamp != null && signature != null)
                {
                    return version + "$" + network + "$" + campaign + "$" + destinationApp + "$" + nonce + "$" + sourceApp + "$" + timestamp + "$" + signature;
                }
                return null;
            }
        }
    }
}
