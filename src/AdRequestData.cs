using System;

namespace Beldenix
{
    /// <summary>
    /// The spot/request answer as ApiRequest reads it. The server sends
    /// {"request": {...}, "settings": {"statusCode": 0}}; ApiRequest nests it under "root" and
    /// renames the keys to payload and settingsRoot before parsing.
    /// </summary>
    [Serializable]
    internal class AdRequestData
    {
        public Root root = new Root();

        /// <summary>
        /// Never null, as with Unity's JsonUtility: a missing ad is an empty response, which ends
        /// as InvalidAsset.
        /// </summary>
        public BeldenixAdResponse payload => root?.payload ?? new BeldenixAdResponse();

        /// <summary>
        /// Never null: missing settings give statusCode -1, a failure.
        /// </summary>
        public Settings settingsRoot => root?.settingsRoot ?? new Settings();

        [Serializable]
        internal class Root
        {
            public BeldenixAdResponse payload;
            public Settings settingsRoot = new Settings();
        }

        [Serializable]
        internal class Settings
        {
            /// <summary>
            /// 0 is success, 204 is no ad, any other value a failure. An answer without one is a
            /// failure.
            /// </summary>
            public int statusCode = -1;
        }
    }
}
