/*
 * Sorts ad contents by their nearest placement to a point, and defines the small value handed to
 * ad content events.
 */
using System.Collections.Generic;
using Beldenix.Core.Native;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Orders contents by ascending GetNearestPlacementDistance distance to position, which must be set before sorting. A NaN
    /// distance compares equal to everything.
    /// </summary>
    internal class BeldenixComparatorAdContentByDistance : IComparer<BeldenixAdContent>
    {
        internal Vector3 position;

        public int Compare(BeldenixAdContent content1, BeldenixAdContent content2)
        {
            // Example: with contents at 2 and 5 units, Compare returns -1 and the nearer one sorts
            // first.
            float d1 = content1.GetNearestPlacementDistance(position);
            float d2 = content2.GetNearestPlacementDistance(position);

            if (d1 > d2)
            {
                return 1;
            }

            if (d1 < d2)
            {
                return -1;
            }

            return 0;
        }
    }

    /// <summary>
    /// BeldenixContentManager passes this value, built by content.Info(), to every ad content
    /// event; it holds the format, channel number and line item type.
    /// </summary>
    public struct BeldenixAdContentInfo
    {
        public BeldenixAdFormat adFormat;
        public int adChannelNumber;
        public string lineItemType;
        
        public BeldenixAdContentInfo(BeldenixAdFormat adFormat, int adChannelNumber, string lineItemType)
        {
            this.adFormat = adFormat;
            this.adChannelNumber = adChannelNumber;
            this.lineItemType = lineItemType;
        }
    }
}
