/*
 * Sets up and drives a scene for the SDK tests: NewScene resets the engine, puts a camera at z =
 * -4 and clears the shared logs, Quad or CanvasPlacement add placements, and StartSdk adds the SDK
 * and runs frames until it reports initialized. Placements made before StartSdk already exist when
 * the SDK starts. The static constructor subscribes once to every BeldenixEvents event and to
 * Application.urlOpened, appending text entries to Events and OpenedUrls, which WaitFor polls
 * frame by frame. One AdServer is created lazily and reused for the whole run, and requestMark
 * limits Requests to lines logged since the last NewScene. All of this state is static, so
 * parallel test runs are switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beldenix;
using Beldenix.AdServerStandIn;
using Beldenix.Core.JSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Beldenix.Tests
{
    /// <summary>
    /// Does the engine's part for the tests as the example does: the ad server stand-in, a camera,
    /// placements, the SDK object and the frame loop. Records every BeldenixEvents event.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// Ad format ids handed to BeldenixAdFormat.GetAdFormat by Quad and CanvasPlacement.
        /// </summary>
        internal const string Banner = "ckbqmk7h6000201jr92i1ctos";
        internal const string Html = "ckbqmku3l000301jr73tu1vt0";
        internal const string Video = "ckbqmjwo5000101jrg1y2a3hf";
        internal const string Audio = "cl627m8r2000009li6x793ht7";
        internal const string NoAdFormat = "ckbqmljmx000701jrbmild9ld";

        /// <summary>
        /// Shared by all tests and cleared only by NewScene; placement events are logged with the
        /// placement name, as in "PlacementLoaded:Video".
        /// </summary>
        internal static readonly List<string> Events = new List<string>();
        internal static readonly List<string> OpenedUrls = new List<string>();
        private static AdServer server;
        /// <summary>
        /// Size of the server's request log at the last NewScene, so Requests ignores lines caused
        /// by earlier tests.
        /// </summary>
        private static int requestMark;

        /// <summary>
        /// Runs once per test process, so each handler is attached once; attaching them per test
        /// would log every event several times.
        /// </summary>
        static TestHost()
        {
            BeldenixEvents.ReadyEvent += e => Events.Add("Ready");
            BeldenixEvents.PlacementLoadedEvent += p => Events.Add("PlacementLoaded:" + p.name);
            BeldenixEvents.PlacementClickedEvent += p => Events.Add("PlacementClicked:" + p.name);
            BeldenixEvents.PlacementViewableEvent += p => Events.Add("PlacementViewable:" + p.name);
            BeldenixEvents.PlacementVisibleEvent += p => Events.Add("PlacementVisible:" + p.name);
            BeldenixEvents.PlacementNoAdEvent += p => Events.Add("PlacementNoAd:" + p.name);
            BeldenixEvents.PlacementFailedEvent += p => Events.Add("PlacementFailed:" + p.name);
            // Content events are keyed by the ad format id, not by the placement name.
            BeldenixEvents.AdContentLoadedEvent += c => Events.Add("AdContentLoaded:" + c.adFormat.GetId());
            BeldenixEvents.AdContentClickedEvent += c => Events.Add("AdContentClicked:" + c.adFormat.GetId());
            BeldenixEvents.AdContentViewableEvent += c => Events.Add("AdContentViewable:" + c.adFormat.GetId());
            BeldenixEvents.AdContentVisibleEvent += c => Events.Add("AdContentVisible:" + c.adFormat.GetId());
            BeldenixEvents.AdContentNoAdEvent += c => Events.Add("AdContentNoAd:" + c.adFormat.GetId());
            BeldenixEvents.AdContentFailedEvent += c => Events.Add("AdContentFailed:" + c.adFormat.GetId());
            BeldenixEvents.LoadAudioAdEvent += a => Events.Add("LoadAudioAd");
            // The cancel reason and the completed flag are appended so tests can match on them.
            BeldenixEvents.CancelAudioAdEvent += (a, reason) => Events.Add("CancelAudioAd:" + reason);
            BeldenixEvents.AudioAdReadyToPlayEvent += a => Events.Add("AudioAdReadyToPlay");
            BeldenixEvents.PlayAudioAdEvent += a => Events.Add("PlayAudioAd");
            BeldenixEvents.AudioAdIncompletePlaythroughEvent += a => Events.Add("AudioAdIncompletePlaythrough");
            BeldenixEvents.FinishAudioAdEvent += (a, completed) => Events.Add("FinishAudioAd:" + completed);
            BeldenixEvents.ImpressionEvent += i => Events.Add("Impression:" + i.gameId);
            BeldenixEvents.AdRequestEvent += r => Events.Add("AdRequest:" + r.adFormat.GetId());
            Application.urlOpened += url => OpenedUrls.Add(url);
        }

        internal static string Inventory
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                // Walks up from the test binary's directory until a stubs/AdServer/inventory
                // folder is found; if there is none, GetDirectoryName ends at null and
                // Path.Combine throws.
                while (!Directory.Exists(Path.Combine(dir, "stubs", "AdServer", "inventory")))
                {
                    dir = Path.GetDirectoryName(dir);
                }
                return Path.Combine(dir, "stubs", "AdServer", "inventory");
            }
        }

        /// <summary>
        /// Created on first use and then kept, so every test after the first talks to the same
        /// instance.
        /// </summary>
        internal static AdServer Server => server ?? (server = AdServer.Start(0, Inventory));

        /// <summary>
        /// A clean engine with a camera looking at the origin, and fresh event and request logs.
        /// </summary>
        internal static Camera NewScene()
        {
            EngineHost.Reset();
            BeldenixDebugModeWindow.showDebugMode = false;
            // Cleared so one test's apiBaseUrl does not carry into the next; StartSdk assigns
            // fresh settings.
            BeldenixSDK.Settings = null;
            Screen.SetResolution(1280, 720, false);
            GameObject cameraObject = new GameObject("Main Camera");
            // Four units back on z, so a quad at the origin is in front of the default-facing
            // camera.
            cameraObject.transform.position = new Vector3(0f, 0f, -4f);
            Events.Clear();
            OpenedUrls.Clear();
            // Marks the current end of the shared request log; Requests counts from here.
            requestMark = Server.Requests.Count;
            return cameraObject.AddComponent<Camera>();
        }

        /// <summary>
        /// Adds the SDK pointed at the server stand-in (or at apiBaseUrl) and runs until it is ready.
        /// </summary>
        internal static GameObject StartSdk(string apiBaseUrl = null)
        {
            BeldenixSettings settings = BeldenixSettings.Load();
            settings.apiBaseUrl = apiBaseUrl ?? Server.BaseUrl;
            // Assigned before the component is added, so settings are already in place when the
            // SDK object exists.
            BeldenixSDK.Settings = settings;
            GameObject sdk = new GameObject("Beldenix SDK");
            sdk.AddComponent<BeldenixSDK>();
            // Fails the test if the SDK is not initialized within 10 seconds of RunUntil time.
            Assert.True(EngineHost.RunUntil(() => BeldenixSDK.IsInitialized, 10f));
            return sdk;
        }

        internal static BeldenixPlacement Quad(string name, string format, Vector3 position, bool pooled = false)
        {
            GameObject quad = new GameObject(name);
            quad.transform.position = position;
            quad.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Unlit/Texture"));
            // A 1 by 1 collider only 0.01 deep matches the flat unit quad at the given position.
            quad.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.01f);
            BeldenixPlacement placement = quad.AddComponent<BeldenixPlacement>();
            placement.adFormat = BeldenixAdFormat.GetAdFormat(format);
            placement.UseAdContentPool = pooled;
            return placement;
        }

        internal static T CanvasPlacement<T>(string name, string format, Vector2 position, Vector2 size) where T : BeldenixPlacement
        {
            // Each call builds its own Canvas, so several canvas placements never share one.
            GameObject canvas = new GameObject("Canvas");
            canvas.AddComponent<Canvas>();
            GameObject image = new GameObject(name);
            RawImage raw = image.AddComponent<RawImage>();
            image.transform.SetParent(canvas.transform);
            raw.rectTransform.sizeDelta = size;
            image.transform.position = position;
            T placement = image.AddComponent<T>();
            placement.adFormat = BeldenixAdFormat.GetAdFormat(format);
            return placement;
        }

        internal static bool Loaded(BeldenixPlacement placement)
        {
            // Also false while no content is attached at all.
            return placement.currentContent != null && placement.currentContent.IsLoaded;
        }

        internal static bool WaitFor(string eventName, float seconds = 10f)
        {
            // Only checks that the entry has appeared since the last NewScene, not its order or
            // count.
            return EngineHost.RunUntil(() => Events.Contains(eventName), seconds);
        }

        internal static void Tap(Vector2 position)
        {
            // Press and release fall on separate frames, so one frame sees the button down and the
            // next sees it up.
            Input.SetMouse(position, true);
            EngineHost.Frame();
            Input.SetMouse(position, false);
            EngineHost.Frame();
        }

        /// <summary>
        /// The requests the server logged since NewScene whose line contains text.
        /// </summary>
        internal static List<string> Requests(string text)
        {
            // If 12 lines were logged before NewScene and 3 after, only those 3 are searched.
            return Server.Requests.Skip(requestMark).Where(line => line.Contains(text)).ToList();
        }

        /// <summary>
        /// Runs frames until the server logged a request containing text (tracking is sent a few at
        /// a time).
        /// </summary>
        internal static bool WaitForRequest(string text, float seconds = 5f)
        {
            return EngineHost.RunUntil(() => Requests(text).Count > 0, seconds);
        }
    }
}
