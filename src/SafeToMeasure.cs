using System;
using System.Collections.Generic;

namespace Beldenix
{
    /// <summary>
    /// What an asset measures with: its asset URL, the native click-through URL and the tracking
    /// URLs it sends. It comes from an "application/beldenix-content+json" answer or from a VAST.
    /// The lists start empty, so an instance with only assetUrl set sends nothing.
    /// </summary>
    [Serializable]
    internal class SafeToMeasure
    {
        public string assetUrl;
        public string nativeClickThroughUrl;
        public List<string> clickTrackingUrls = new List<string>();
        public List<string> impressionMeasurementUrls = new List<string>();
        /// <summary>
        /// Tracking URLs by event name, e.g. "start", "firstQuartile", "visible".
        /// </summary>
        public Dictionary<string, List<string>> trackingUrls = new Dictionary<string, List<string>>();

        public SafeToMeasure()
        {
        }
    }
}
