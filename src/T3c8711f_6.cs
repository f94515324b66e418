using System.Collections.Generic;
using Beldenix.Core.Native;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Orders contents by ascending M44 distance to F106, which must be set before sorting. A NaN
    /// distance compares equal to everything.
    /// </summary>
    internal class T3c8711f_6 : IComparer<T3c8711f_3>
    {
        internal Vector3 F106;

        public int Compare(T3c8711f_3 content1, T3c8711f_3 content2)
        {
            float d1 = content1.M44(F106);
            float d2 = content2.M44(F106);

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
