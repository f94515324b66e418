using System;
using UnityEngine;

namespace Beldenix
{
    /// <summary>Configuration to be used when requesting a new advertisement.</summary>
    [Serializable]
    public class BeldenixAdRequestData
    {
        public BeldenixAdFormat adFormat;

        /// <summary>Constructor</summary>
        public BeldenixAdRequestData(BeldenixAdFormat adFormat)
        {
            // Stored as given; a null format is not rejected.
            this.adFormat = adFormat;
        }
    }
}
