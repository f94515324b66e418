using System;
using UnityEngine;

namespace Beldenix.Core.JSON
{
    /// <summary>
    /// The SDK's settings asset (Resources/BeldenixSettings): the app id, the API's base URL and
    /// the log level. JsonUtility fills the public fields by name.
    /// </summary>
    [Serializable]
    public class BeldenixSettings
    {
        public string appId;
        public string apiBaseUrl;
        public BeldenixLogLevel logLevel = BeldenixLogLevel.Warning;

        public static BeldenixSettings Load()
        {
            TextAsset asset = Resources.Load<TextAsset>("BeldenixSettings");
            if (asset == null)
            {
                BeldenixDebug.LogError("BeldenixSettings asset not found");
                return new BeldenixSettings();
            }
            return JsonUtility.FromJson<BeldenixSettings>(asset.text);
        }
    }
}
