/*
 * Serializable records that describe one ad impression by placement, game, country, currency, net
 * revenue, line item type, platform and ad format.
 */
using UnityEngine;
using Beldenix;

namespace Beldenix
{
    [System.Serializable]
    public class BeldenixImpressionData
    {
        public string placementId;
        public string gameId;
        public string countryCode;
        public string currency;
        /// <summary>
        /// The revenue amount is stored as a double, and the currency field names its currency.
        /// </summary>
        public double netRevenue;
        public string lineItemType;
        public string platform;

        /// <summary>
        /// Set from the constructor along with every other field.
        /// </summary>
        public BeldenixAdFormat adFormat;

        public BeldenixImpressionData(string placementId, string gameId, string countryCode, string currency,
            double netRevenue, string lineItemType, string platform, BeldenixAdFormat adFormat)
        {
            this.placementId = placementId;
            this.gameId = gameId;
            this.countryCode = countryCode;
            this.currency = currency;
            this.netRevenue = netRevenue;
            this.lineItemType = lineItemType;
            this.platform = platform;
            this.adFormat = adFormat;
        }
    }

    [System.Serializable]
    public class BeldenixRawImpressionData
    {
        public string placementId;
        public string gameId;
        public string countryCode;
        public string currency;
        public double netRevenue;
        public string lineItemType;
        public string platform;
        /// <summary>
        /// Unlike BeldenixImpressionData, this class keeps the ad format as a string id instead of
        /// a BeldenixAdFormat.
        /// </summary>
        public string adFormatId;
    }
}
