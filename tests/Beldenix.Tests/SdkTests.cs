/*
 * Covers the SDK lifecycle and its settings. That includes start with config sync, stop and
 * restart, turning config entries into settings, log level filtering next to the full diagnostic
 * log, the twenty-tap debug gesture, and the editor-only visibility debug component. Statics such
 * as LogLevel, showDebugMode, Application.isEditor and log callbacks are changed here and restored
 * in finally blocks, because later tests read the same statics.
 */
using System.Collections.Generic;
using System.Linq;
using Beldenix.Network;
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class SdkTests
    {
        [Fact]
        public void StartSyncsConfigRaisesReadyAndAStartAfterStopRelinksOnce()
        {
            TestHost.NewScene();
            GameObject sdk = TestHost.StartSdk();
            Assert.Contains("Ready", TestHost.Events);
            // These values come from the app config fetched at start. The banner's explicit
            // maximum is the 2 that the pool tests rely on.
            Assert.Equal(4, BeldenixSDK.MaxActiveAdContents);
            Assert.Equal(2, BeldenixSDK.ExplicitMaxActiveAdContentsByFormat[TestHost.Banner]);
            Assert.Single(TestHost.Requests("/api/v1/apps/demo-app/config"));

            bool stopped = false;
            System.Action onStop = () => stopped = true;
            // StopEvent fires during the disable itself. The handler is removed again before the
            // next frame, yet stopped ends up true.
            BeldenixSDK.StopEvent += onStop;
            // Ad assets still asking the server when the SDK stops finish after the next start.
            BeldenixAdAsset[] assets = { BeldenixAdAssets.RequestAdAsset(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Memory, true),
                BeldenixAdAssets.RequestAdAsset(BeldenixAdAsset.AdFormat.Video4x3, BeldenixAdAsset.StorageKind.Memory, true) };
            EngineHost.Frame();
            sdk.GetComponent<BeldenixSDK>().enabled = false;
            BeldenixSDK.StopEvent -= onStop;
            EngineHost.Frame();
            Assert.True(stopped);
            Assert.False(BeldenixSDK.IsInitialized);

            // A placement added while the SDK is stopped is picked up when the SDK is re-enabled.
            BeldenixPlacement banner = TestHost.Quad("Banner", TestHost.Banner, Vector3.zero);
            sdk.GetComponent<BeldenixSDK>().enabled = true;
            Assert.True(EngineHost.RunUntil(() => TestHost.Loaded(banner), 10f));
            EngineHost.Run(0.2f);
            // Exactly one loaded event appears after the restart, so the placement is not linked
            // twice.
            Assert.Single(TestHost.Events.Where(e => e == "PlacementLoaded:Banner"));
            // An asset requested after the restart must become ready together with the two left
            // pending across the stop.
            assets = assets.Append(BeldenixAdAssets.RequestAdAsset(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Memory, true)).ToArray();
            Assert.True(EngineHost.RunUntil(() => assets.All(a => a.IsReady()), 10f));
            // Removing every asset keeps them from leaking into later tests.
            BeldenixAdAssets.RemoveAllAdAssets();
        }

        [Fact]
        public void ConfigEntriesFillSdkSettingsByFieldNameAndTypeWithDefaultsForMissingValues()
        {
            ConfigEntry[] entries =
            {
                new ConfigEntry { key = "adContentPool", value = "force", type = "string" },
                new ConfigEntry { key = "forbidInsecureHttp", value = "true", type = "bool" },
                new ConfigEntry { key = "maxActiveAdContents", value = "6", type = "int" },
                new ConfigEntry { key = "maxActiveAdContents_" + TestHost.Video, value = "0", type = "int" },
                new ConfigEntry { key = "country", value = "a \"b\"", type = "string" },
            };
            // ToJson escapes the quotes in a string value, so country survives the round trip
            // through JsonUtility unchanged.
            SdkSettings settings = JsonUtility.FromJson<SdkSettings>(BeldenixConfigSync.ToJson(entries));
            Assert.Equal("a \"b\"", settings.country);

            // The maxActiveAdContents_<format> entry becomes a per-format maximum, and it is kept
            // even when its value is 0.
            BeldenixSDK.ApplyConfig(settings, entries);
            Assert.Equal(OverrideMode.Force, BeldenixSDK.AdContentPoolMode);
            Assert.True(BeldenixSDK.ForbidInsecureHttp);
            Assert.Equal(6, BeldenixSDK.MaxActiveAdContents);
            Assert.Equal(new Dictionary<string, int> { { TestHost.Video, 0 } }, BeldenixSDK.ExplicitMaxActiveAdContentsByFormat);
            // Settings with no entry keep their defaults: a pool TTL of 10 and recreating the web
            // view on a size mismatch.
            Assert.Equal(10, BeldenixSDK.PoolUnusedContentTtl);
            Assert.True(BeldenixSDK.RecreateWebviewOnSizeMismatch);
            Assert.False(BeldenixSDK.IsAssetUrlAllowed("http://127.0.0.1/a.png"));

            // A second apply resets the settings. An unknown pool string falls back to Default,
            // the disable flag turns recreation off, an empty entry list empties the per-format
            // maxima, and http URLs are allowed again.
            BeldenixSDK.ApplyConfig(new SdkSettings { adContentPool = "unknown", disableSizeMismatchWebTextureReCreate = true }, new ConfigEntry[0]);
            Assert.Equal(OverrideMode.Default, BeldenixSDK.AdContentPoolMode);
            Assert.False(BeldenixSDK.RecreateWebviewOnSizeMismatch);
            Assert.Empty(BeldenixSDK.ExplicitMaxActiveAdContentsByFormat);
            Assert.True(BeldenixSDK.IsAssetUrlAllowed("http://127.0.0.1/a.png"));
        }

        [Fact]
        public void LogLevelsFilterTheConsoleWhileTheDebugModeLogKeepsEverything()
        {
            List<string> console = new List<string>();
            Application.LogCallback capture = (text, stack, type) => console.Add(type + ":" + text);
            Application.logMessageReceived += capture;
            try
            {
                BeldenixSDK.LogLevel = BeldenixLogLevel.Warning;
                // With debug mode on, every message reaches BeldenixDiagnosticLog whatever the
                // level, and the list is cleared first so only these lines are compared.
                BeldenixDebugModeWindow.showDebugMode = true;
                BeldenixDiagnosticLog.lines.Clear();
                BeldenixDebug.Log("info");
                BeldenixDebug.LogWarning("warning");
                // At None, even an error is kept off the console.
                BeldenixSDK.LogLevel = BeldenixLogLevel.None;
                BeldenixDebug.LogError("error");
                BeldenixSDK.LogLevel = BeldenixLogLevel.Debug;
                BeldenixDebug.Log("debug");
            }
            finally
            {
                Application.logMessageReceived -= capture;
                BeldenixDebugModeWindow.showDebugMode = false;
                BeldenixSDK.LogLevel = BeldenixLogLevel.Warning;
            }
            // Console lines carry the [Beldenix] prefix and Unity's log type. Diagnostic lines use
            // [BELDENIX] with a WARNING or ERROR tag and keep all four messages.
            Assert.Equal(new[] { "Warning:[Beldenix] warning", "Log:[Beldenix] debug" }, console);
            Assert.Equal(new[] { "[BELDENIX] info", "[BELDENIX] WARNING warning", "[BELDENIX] ERROR error", "[BELDENIX] debug" }, BeldenixDiagnosticLog.lines);
        }

        [Fact]
        public void TwentyTapPatternTogglesTheDebugModeAndABrokenPatternDoesNot()
        {
            TestHost.NewScene();
            TestHost.StartSdk();
            Tap20(true);
            Assert.True(BeldenixDebugModeWindow.showDebugMode);
            // A broken pattern is ignored, so debug mode stays on rather than toggling off.
            Tap20(false);
            Assert.True(BeldenixDebugModeWindow.showDebugMode);
        }

        [Fact]
        public void VisibilityDebugShowsThePlacementsObserverInTheEditorOnly()
        {
            List<string> exceptions = new List<string>();
            Application.LogCallback capture = (text, stack, type) => { if (type == LogType.Exception) exceptions.Add(text); };
            Application.logMessageReceived += capture;
            // adBreak is private, so it is read by reflection to see which observer each debug
            // component holds.
            System.Reflection.FieldInfo adBreak = typeof(BeldenixVisibilityDebug).GetField("adBreak", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            try
            {
                TestHost.NewScene();
                // This component is added and given a frame while isEditor is still false.
                BeldenixVisibilityDebug player = TestHost.Quad("Player", TestHost.Banner, Vector3.zero).gameObject.AddComponent<BeldenixVisibilityDebug>();
                EngineHost.Frame();
                Application.isEditor = true;
                BeldenixPlacement placement = TestHost.Quad("Editor", TestHost.Banner, Vector3.one);
                BeldenixVisibilityDebug editor = placement.gameObject.AddComponent<BeldenixVisibilityDebug>();
                TestHost.StartSdk();
                EngineHost.Run(0.3f);
                // In the editor, the component holds the same observer that the SDK's ad breaks
                // keep for its placement.
                Assert.Same(BeldenixSDK.AdBreaks.GetPlacementObserver(placement), adBreak.GetValue(editor));
                Assert.Null(adBreak.GetValue(player));
                // No exception was logged, including from the player component that holds no
                // observer.
                Assert.Empty(exceptions);
            }
            finally
            {
                Application.isEditor = false;
                Application.logMessageReceived -= capture;
            }
        }

        /// <summary>
        /// Double tap, lower triple, lower close, higher taps, then taps alternating between the
        /// left and right quarters (or, broken, in the middle).
        /// </summary>
        private static void Tap20(bool valid)
        {
            // Each group of four taps uses one y value. Groups 0 to 3 tap at the centre x of 640,
            // and only group 4 differs between a valid and a broken run.
            float[] ys = { 600f, 500f, 400f, 500f, 500f };
            for (int i = 0; i < 20; i++)
            {
                int group = i / 4;
                // For example, i = 16 is group 4 and even, so a valid run taps (100, 500) and i =
                // 17 taps (1180, 500), while a broken run stays at 640 for both.
                float x = group < 4 ? 640f : (!valid ? 640f : (i % 2 == 0 ? 100f : 1180f));
                TestHost.Tap(new Vector2(x, ys[group]));
            }
        }
    }
}
