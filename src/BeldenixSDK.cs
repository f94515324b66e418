using UnityEngine;
using Beldenix.Core.JSON;
using Beldenix.Extensions;
using Beldenix.AdRetrieveAPI;
using Beldenix.Network;
using Beldenix.Core.Native;

namespace Beldenix {
    public sealed partial class BeldenixSDK : MonoBehaviour {

        internal static bool IsAssetUrlAllowed(string url) {
            if (!R485)
            {
                return true;
            }

            bool allowed = false;
            #if ( UNITY_IOS || UNITY_TVOS ) && !UNITY_EDITOR
            allowed = BeldenixAPI_iOS.BeldenixCheckAssetUrl(url);
            #elif UNITY_ANDROID && !UNITY_EDITOR
            allowed = Instance.BeldenixCheckAssetUrl(url);
            #endif

            return allowed;
        }
    }
}
