using UnityEngine;
using Beldenix.Core.JSON;
using Beldenix.Extensions;
using Beldenix.AdRetrieveAPI;
using Beldenix.Network;
using Beldenix.Core.Native;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace Beldenix {
    public sealed partial class BeldenixSDK : MonoBehaviour {

        internal static bool IsAssetUrlAllowed(string url) {
            if (!ForbidInsecureHttp)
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

        #if UNITY_ANDROID && !UNITY_EDITOR
        internal bool BeldenixCheckAssetUrl(string url) {
            using (AndroidJavaClass bridge = new AndroidJavaClass("com.beldenix.nativeplugin.BeldenixAPI"))
            {
                return bridge.CallStatic<bool>("checkAssetUrl", url);
            }
        }
        #endif

        internal const string API_APP_PATH = "/api/v1/apps";
        internal const int API_TIMEOUT_S = 10;
        internal const int HTTP_STATUS_NO_CONTENT = 204;
        internal const string VERSION = "1.0.0";
        internal static int MaxParallelRequests = 2;

        /// <summary>
        /// Loaded from the BeldenixSettings asset on start unless the game set it before.
        /// </summary>
        public static BeldenixSettings Settings;
        public static BeldenixLogLevel LogLevel = BeldenixLogLevel.Warning;

        public static IBeldenixInputBackend inputBackend = new BeldenixInputBackend();
        public static EventSystem override_eventSystem;
        public static bool autoFollowPlacements = true;
        public static bool backgroundAwareVisibility;
        public static bool showDebugPoints;
        public static bool UseSlowVisibilityComputing;
        /// <summary>
        /// Multiplier of every video ad volume.
        /// </summary>
        public static float VideoVolumeMultiplier = 1f;

        internal static BeldenixSDK Instance;
        internal static bool IsInitialized { get; private set; }
        internal static event Action ReadyEvent;
        internal static event Action StopEvent;

        internal static BeldenixContentManager ContentManager;
        internal static ImpressionTracker HttpProvider;
        internal static BeldenixRenderingEngine RenderingEngine;
        internal static ContainerManager AdBreaks;
        internal static readonly BeldenixPlacementManager placementManager = new BeldenixPlacementManager();

        // Chosen main camera, device user agent, compute visibility off, visibility render undo.
        internal static Camera MainCamera;
        internal static string UserAgent = "Beldenix/" + VERSION;
        internal static bool DisableComputeShaderVisibility;
        internal static int VisibilityBackgroundResetMode;
        // Values taken from the synced SdkSettings (ApplyConfig).
        internal static bool RecreateWebviewOnSizeMismatch = true;
        internal static int PoolUnusedContentTtl = DefaultPoolUnusedContentTtl;
        internal static bool DefaultVideoTextureFormat;
        internal static bool DecodeBannerTexturesAsRgba32;
        internal static OverrideMode AdContentPoolMode = OverrideMode.Default;
        internal static bool WebviewAvailable;
        internal static Dictionary<string, int> ExplicitMaxActiveAdContentsByFormat = new Dictionary<string, int>();
        internal static int MaxActiveAdContents;
        internal static bool ForbidInsecureHttp;
        private const int DefaultPoolUnusedContentTtl = 10;
        private Coroutine initialization;

        internal static string GetVersion() {
            return VERSION;
        }

        internal static string CreateApiUrl(string path) {
            return Settings.apiBaseUrl.TrimEnd('/') + path;
        }

        /// <summary>
        /// Asks the audio slot that best fits maxSize for an audio ad; with autoPlay it plays as
        /// soon as it is ready. The callback gets true only for a completed playthrough. Returns
        /// false when no audio placement exists.
        /// </summary>
        public static bool RequestAudioAd(Vector2 maxSize, bool autoPlay, bool isVoluntary = false, Action<bool> callback = null) {
            return IsInitialized && BeldenixAdContentAudio.RequestAudioAd(maxSize, autoPlay, isVoluntary, callback);
        }

        /// <summary>
        /// Stops every audio ad that is playing.
        /// </summary>
        public static void StopAudioAd() {
            if (IsInitialized)
            {
                BeldenixAdContentAudio.StopAudioAds();
            }
        }

        /// <summary>
        /// Starts the SDK: the parts are created on this GameObject, the config is synced, then the
        /// SDK is ready.
        /// </summary>
        private void OnEnable() {
            Instance = this;
            if (Settings == null)
            {
                Settings = BeldenixSettings.Load();
            }
            LogLevel = Settings.logLevel;

            ContentManager = gameObject.AddComponent<BeldenixContentManager>();
            HttpProvider = gameObject.AddComponent<ImpressionTracker>();
            RenderingEngine = gameObject.AddComponent<BeldenixRenderingEngine>();
            AdBreaks = gameObject.AddComponent<ContainerManager>();
            gameObject.AddComponent<BeldenixInputManager>();
            gameObject.AddComponent<BeldenixMonoBehaviour>();
            gameObject.AddComponent<BeldenixDebugModeWindow>();

            WebView.requestWebviewAvailability(available => WebviewAvailable = available);
            RetrieveUserAgent.requestUserAgent((userAgent, error) => {
                if (userAgent != null)
                {
                    UserAgent = userAgent;
                }
            });
            initialization = StartCoroutine(Initialize());
        }

        private IEnumerator Initialize() {
            yield return BeldenixConfigSync.Sync(ApplyConfig);

            IsInitialized = true;
            foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements.ToArray())
            {
                placement.Register();
            }
            BeldenixDebug.Log("SDK ready");
            ReadyEvent.Notify();
            BeldenixEvents.OnReady(new BeldenixReadyEventArgs());
        }

        /// <summary>
        /// Takes the values the SDK reads from the synced settings; the per-format maxima come only
        /// from the entries the server sent.
        /// </summary>
        internal static void ApplyConfig(SdkSettings settings, ConfigEntry[] entries) {
            RecreateWebviewOnSizeMismatch = !settings.disableSizeMismatchWebTextureReCreate;
            PoolUnusedContentTtl = settings.poolUnusedContentTtl > 0 ? settings.poolUnusedContentTtl : DefaultPoolUnusedContentTtl;
            DefaultVideoTextureFormat = settings.defaultVideoTextureFormat;
            AdContentPoolMode = Enum.TryParse(settings.adContentPool, true, out OverrideMode mode) ? mode : OverrideMode.Default;
            MaxActiveAdContents = settings.maxActiveAdContents;
            ForbidInsecureHttp = settings.forbidInsecureHttp;
            ExplicitMaxActiveAdContentsByFormat.Clear();
            foreach (ConfigEntry entry in entries)
            {
                if (entry.key.StartsWith("maxActiveAdContents_") && int.TryParse(entry.value, out int max))
                {
                    ExplicitMaxActiveAdContentsByFormat[entry.key.Substring("maxActiveAdContents_".Length)] = max;
                }
            }
        }

        /// <summary>
        /// Stops the SDK: placements leave it, StopEvent is raised, then the parts are destroyed.
        /// Only the start is stopped: the ad assets' requests run on this component too.
        /// </summary>
        private void OnDisable() {
            StopCoroutine(initialization);
            bool wasInitialized = IsInitialized;
            IsInitialized = false;
            foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements.ToArray())
            {
                placement.Unregister();
            }
            if (wasInitialized)
            {
                StopEvent.Notify();
            }

            Destroy(ContentManager);
            Destroy(HttpProvider);
            Destroy(RenderingEngine);
            Destroy(AdBreaks);
            Destroy(GetComponent<BeldenixInputManager>());
            Destroy(GetComponent<BeldenixMonoBehaviour>());
            Destroy(GetComponent<BeldenixDebugModeWindow>());
        }

        private void Update() {
            BeldenixMainThreadDispatcher.SingleFrameUpdate();
            BeldenixAdAssets.AssetUpdate();
            GetVolume.refreshVolume();
        }
    }
}
