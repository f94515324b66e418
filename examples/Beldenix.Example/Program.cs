/*
 * Drives the SDK end to end from a console. It sets up a 1280 by 720 screen, a camera and
 * placements, starts the SDK, then steps the frame loop through loads, taps, audio ads, the debug
 * gesture, ad assets, the downloader, and a stop and restart. Every step relies on EngineHost,
 * which advances frames until a condition holds or a time passes, so results and events print in a
 * fixed order. Event handlers are attached before anything else. Helper methods build placements
 * and fake pointer input by setting the mouse and stepping frames.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Beldenix;
using Beldenix.Core.JSON;
using Beldenix.Core.Native;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The example host: it does the engine's part (a camera, a canvas, placements, the frame loop
/// and the pointer) for the SDK and prints every BeldenixEvents event. Start the ad server
/// stand-in first; the API's base URL is the first argument.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // The API base URL comes from the first argument, with a local default when none is given.
        // It is copied into the settings before the SDK component exists.
        string api = args.Length > 0 ? args[0] : "http://127.0.0.1:5077";
        // Tap and gesture coordinates below are pixels of this 1280 by 720 screen. For example,
        // the HTML tap at (640, 660) is the same point where the HTML placement is put.
        Screen.SetResolution(1280, 720, false);
        GameObject cameraObject = new GameObject("Main Camera");
        Camera camera = cameraObject.AddComponent<Camera>();
        // The camera sits 4 units from the plane z = 0 where the quads lie. WorldToScreenPoint
        // later maps a quad's position through it to the pixel that Tap needs.
        cameraObject.transform.position = new Vector3(0f, 0f, -4f);

        SubscribeEvents();
        NativeWrappers();
        PublicHelpers();

        // Settings are loaded, edited and assigned before the SDK component is added at the end of
        // setup, so the SDK starts with this API URL and the Warning log level.
        BeldenixSettings settings = BeldenixSettings.Load();
        settings.apiBaseUrl = api;
        settings.logLevel = BeldenixLogLevel.Warning;
        BeldenixSDK.Settings = settings;

        // 3D placements: two pooled banners of one format, a video, a format the server has no ad for.
        BeldenixPlacement banner = Quad("Banner A", "ckbqmk7h6000201jr92i1ctos", new Vector3(-1.2f, 0.8f, 0f), true);
        // Shares its format with Banner A and the later Banner C, which is how the pool is
        // exercised.
        Quad("Banner B", "ckbqmk7h6000201jr92i1ctos", new Vector3(1.2f, 0.8f, 0f), true);
        Quad("Video", "ckbqmjwo5000101jrg1y2a3hf", new Vector3(0f, -0.8f, 0f), false);
        Quad("Billboard", "ckbqmljmx000701jrbmild9ld", new Vector3(-2.5f, -1.2f, 0f), false);
        // Canvas placements: an HTML banner and an audio slot with its mute icon.
        GameObject canvas = new GameObject("Canvas");
        canvas.AddComponent<Canvas>();
        // Tap later uses the same (640, 660) point to hit this placement.
        BeldenixPlacement html = CanvasPlacement<BeldenixPlacement>(canvas, "HTML", "ckbqmku3l000301jr73tu1vt0", new Vector2(640f, 660f), new Vector2(728f, 90f));
        // The audio placement's first child is used later as the mute icon tap target.
        BeldenixPlacementAudio audio = CanvasPlacement<BeldenixPlacementAudio>(canvas, "Audio", "cl627m8r2000009li6x793ht7", new Vector2(1100f, 150f), new Vector2(300f, 250f));

        GameObject sdk = new GameObject("Beldenix SDK");
        // Adding this component is what starts the SDK; everything before it only prepared
        // settings, placements and handlers.
        sdk.AddComponent<BeldenixSDK>();
        // RunUntil steps frames until the predicate holds or 20 seconds pass. A false result means
        // Banner A or the HTML banner did not load in time, and the run continues anyway.
        if (!EngineHost.RunUntil(() => banner.currentContent != null && banner.currentContent.IsLoaded && html.currentContent != null && html.currentContent.IsLoaded, 20f))
        {
            Console.WriteLine("ads did not load");
        }
        // Three more seconds of frames run before the late banner is added, so output from the
        // first loads prints first.
        EngineHost.Run(3f);

        Console.WriteLine("-- a late pooled banner takes a loaded ad");
        BeldenixPlacement late = Quad("Banner C", "ckbqmk7h6000201jr92i1ctos", new Vector3(2.5f, -1.2f, 0f), true);
        // Only five seconds are allowed here, since the late banner is to take an ad that is
        // already loaded.
        EngineHost.RunUntil(() => late.currentContent != null && late.currentContent.IsLoaded, 5f);
        EngineHost.Run(0.5f);

        Console.WriteLine("-- tap the 3D banner and the HTML banner");
        // WorldToScreenPoint gives pixel x and y plus depth; passing the Vector3 to Tap keeps only
        // x and y.
        Vector3 bannerOnScreen = camera.WorldToScreenPoint(banner.transform.position);
        Tap(bannerOnScreen);
        Tap(new Vector2(640f, 660f));

        Console.WriteLine("-- audio ad, played through, then muted while playing");
        // Null means the callback has not run yet. The lambdas set it to the completed flag, and
        // RunUntil polls it.
        bool? finished = null;
        Console.WriteLine("RequestAudioAd (voluntary): " + BeldenixSDK.RequestAudioAd(new Vector2(300f, 250f), true, true, done => finished = done));
        EngineHost.RunUntil(() => finished != null, 15f);
        Console.WriteLine("audio callback: " + finished);
        // Reset so the second wait does not end at once on the first request's result.
        finished = null;
        // This request differs from the first only in its third argument, and its return value is
        // not printed.
        BeldenixSDK.RequestAudioAd(new Vector2(300f, 250f), true, false, done => finished = done);
        // Progress above zero means playback has begun, so the mute tap lands while the ad plays.
        // Child 0 of the audio placement is taken as its mute icon.
        EngineHost.RunUntil(() => audio.progress > 0f, 15f);
        Tap(audio.transform.GetChild(0).position);
        Console.WriteLine("muted: " + audio.muted);
        EngineHost.RunUntil(() => finished != null, 15f);
        Console.WriteLine("audio callback: " + finished);

        Console.WriteLine("-- debug mode gesture");
        DebugGesture();
        BeldenixDebug.Log("diagnostic line");
        Console.WriteLine("debug mode: " + BeldenixDebugModeWindow.showDebugMode + ", diagnostic log: " + string.Join(" | ", BeldenixDiagnosticLog.lines));
        // Debug mode is switched off again so it does not stay on for the steps that follow.
        BeldenixDebugModeWindow.showDebugMode = false;

        AdAssets();
        Downloader(api);

        Console.WriteLine("-- stop and start again while an ad asset asks the server");
        BeldenixAdAsset asking = Asset(BeldenixAdAsset.AdFormat.Video4x3, BeldenixAdAsset.StorageKind.Memory);
        // One frame lets the asset's request start. The SDK component is then disabled for a frame
        // and enabled again, so the stop and restart happen mid request.
        EngineHost.Frame();
        sdk.GetComponent<BeldenixSDK>().enabled = false;
        EngineHost.Frame();
        sdk.GetComponent<BeldenixSDK>().enabled = true;
        // Waiting for Banner A to load again shows the restarted SDK serves ads before a second
        // asset is asked for.
        EngineHost.RunUntil(() => banner.currentContent != null && banner.currentContent.IsLoaded, 20f);
        BeldenixAdAsset later = Asset(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Memory);
        // Both the asset asked before the restart and the one asked after must report ready.
        EngineHost.RunUntil(() => asking.IsReady() && later.IsReady(), 20f);
        // All assets are removed, and one more second of frames runs so their status output prints
        // before exit.
        BeldenixAdAssets.RemoveAllAdAssets();
        EngineHost.Run(1f);
        Console.WriteLine("done");
        return 0;
    }

    /// <summary>
    /// Builds a 3D placement with a 1.6 by 0.9 scale, an unlit textured material for the ad texture
    /// and a thin box collider. The collider's unit size is scaled by the transform to the same 1.6
    /// by 0.9 area, which is what a tap can hit.
    /// </summary>
    private static BeldenixPlacement Quad(string name, string format, Vector3 position, bool pooled)
    {
        GameObject quad = new GameObject(name);
        quad.transform.position = position;
        quad.transform.localScale = new Vector3(1.6f, 0.9f, 1f);
        quad.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Unlit/Texture"));
        quad.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.01f);
        BeldenixPlacement placement = quad.AddComponent<BeldenixPlacement>();
        placement.adFormat = BeldenixAdFormat.GetAdFormat(format);
        // UseAdContentPool is set only here; canvas placements keep the component's default.
        placement.UseAdContentPool = pooled;
        return placement;
    }

    /// <summary>
    /// Builds a canvas placement of type T. It first makes a RawImage child of the canvas with the
    /// given pixel size and position, then adds the placement component to the same object.
    /// </summary>
    private static T CanvasPlacement<T>(GameObject canvas, string name, string format, Vector2 position, Vector2 size) where T : BeldenixPlacement
    {
        GameObject image = new GameObject(name);
        RawImage raw = image.AddComponent<RawImage>();
        image.transform.SetParent(canvas.transform);
        raw.rectTransform.sizeDelta = size;
        image.transform.position = position;
        T placement = image.AddComponent<T>();
        placement.adFormat = BeldenixAdFormat.GetAdFormat(format);
        return placement;
    }

    /// <summary>
    /// Simulates one tap: the mouse is pressed for one frame and released on the next. Half a
    /// second then runs so click handling and its output have time to happen before the caller
    /// continues.
    /// </summary>
    private static void Tap(Vector2 position)
    {
        Input.SetMouse(position, true);
        EngineHost.Frame();
        Input.SetMouse(position, false);
        EngineHost.Frame();
        EngineHost.Run(0.5f);
    }

    /// <summary>
    /// Five groups of four taps: double tap, lower triple tap, lower close taps, higher taps, then
    /// taps alternating between the left and right quarters.
    /// </summary>
    private static void DebugGesture()
    {
        // One y per group. Only the fifth group changes x: even taps go to 100, in the left
        // quarter of 1280, and odd taps go to 1180, in the right quarter.
        float[] ys = { 600f, 500f, 400f, 500f, 500f };
        for (int group = 0; group < 5; group++)
        {
            for (int i = 0; i < 4; i++)
            {
                float x = group < 4 ? 640f : (i % 2 == 0 ? 100f : 1180f);
                Input.SetMouse(new Vector2(x, ys[group]), true);
                // Each tap is one pressed frame and one released frame with no wait between taps,
                // so the twenty taps come in quick succession.
                EngineHost.Frame();
                Input.SetMouse(new Vector2(x, ys[group]), false);
                EngineHost.Frame();
            }
        }
    }

    /// <summary>
    /// Attaches a printer to every public SDK event. Placement events print the placement name, ad
    /// content events print the format name, and audio, impression and request events print their
    /// own details. It runs before the SDK component is added, so events from the start onward are
    /// printed.
    /// </summary>
    private static void SubscribeEvents()
    {
        BeldenixEvents.ReadyEvent += e => Print("Ready");
        BeldenixEvents.PlacementLoadedEvent += p => Print("PlacementLoaded", p.name);
        BeldenixEvents.PlacementClickedEvent += p => Print("PlacementClicked", p.name);
        BeldenixEvents.PlacementViewableEvent += p => Print("PlacementViewable", p.name);
        BeldenixEvents.PlacementVisibleEvent += p => Print("PlacementVisible", p.name);
        BeldenixEvents.PlacementNoAdEvent += p => Print("PlacementNoAd", p.name);
        BeldenixEvents.PlacementFailedEvent += p => Print("PlacementFailed", p.name);
        BeldenixEvents.AdContentLoadedEvent += c => Print("AdContentLoaded", c.adFormat.GetName());
        BeldenixEvents.AdContentClickedEvent += c => Print("AdContentClicked", c.adFormat.GetName());
        BeldenixEvents.AdContentViewableEvent += c => Print("AdContentViewable", c.adFormat.GetName());
        BeldenixEvents.AdContentVisibleEvent += c => Print("AdContentVisible", c.adFormat.GetName());
        BeldenixEvents.AdContentNoAdEvent += c => Print("AdContentNoAd", c.adFormat.GetName());
        BeldenixEvents.AdContentFailedEvent += c => Print("AdContentFailed", c.adFormat.GetName());
        BeldenixEvents.LoadAudioAdEvent += a => Print("LoadAudioAd", a.CompanionSize.ToString());
        BeldenixEvents.CancelAudioAdEvent += (a, reason) => Print("CancelAudioAd", reason.ToString());
        BeldenixEvents.AudioAdReadyToPlayEvent += a => Print("AudioAdReadyToPlay");
        BeldenixEvents.PlayAudioAdEvent += a => Print("PlayAudioAd");
        BeldenixEvents.AudioAdIncompletePlaythroughEvent += a => Print("AudioAdIncompletePlaythrough");
        BeldenixEvents.FinishAudioAdEvent += (a, completed) => Print("FinishAudioAd", "completed=" + completed);
        BeldenixEvents.ImpressionEvent += i => Print("Impression", i.placementId + " " + i.netRevenue + " " + i.currency);
        BeldenixEvents.AdRequestEvent += r => Print("AdRequest", r.adFormat.GetName());
    }

    /// <summary>
    /// Detail defaults to empty, leaving just the event name after the prefix.
    /// </summary>
    private static void Print(string name, string detail = "")
    {
        Console.WriteLine($"[event] {name} {detail}");
    }

    /// <summary>
    /// Calls each native wrapper once and prints what it returns right away. Results that arrive
    /// through callbacks print whenever those callbacks run.
    /// </summary>
    private static void NativeWrappers()
    {
        Console.WriteLine("-- native wrappers on " + Application.platform);
        Console.WriteLine("advertising id requested: " + RetrieveAdvertisingId.requestAdvertisingId(false, (id, tracking, error) => Console.WriteLine("advertising id: " + id)));
        Console.WriteLine("user agent requested: " + RetrieveUserAgent.requestUserAgent((agent, error) => Console.WriteLine("user agent: " + agent)));
        Console.WriteLine("consent string: '" + GetConsentString.requestConsentString() + "'");
        GetVolume.refreshVolume();
        Console.WriteLine("volume: " + GetVolume.CurrentVolume);
        WebView.requestWebviewAvailability(available => Console.WriteLine("web view available: " + available));
        Console.WriteLine("native string: '" + NativeString.requestString() + "', strings: " + NativeStringList.requestStrings().Length);
        WebViewFactory.Configure(true, false, "{}");
        WebViewFactory.SetBool("allowMedia", true);
        WebViewFactory.SetString("bridge", "none");
        WebViewFactory.SetInt("maxFps", 30);
        WebViewFactory.SetEnabled(true);
        Console.WriteLine("web view globals: " + WebViewFactory.InjectGlobals("start();"));
        OpenUrl.Open("http://127.0.0.1/landing");
    }

    /// <summary>
    /// Calls a spread of public helpers with fixed inputs and prints each result, plus one push and
    /// pop through a SynchronizedQueue.
    /// </summary>
    private static void PublicHelpers()
    {
        Console.WriteLine("-- public helpers");
        Console.WriteLine("format for 1.78 VIDEO: " + BeldenixAdFormat.GetAdFormat(1.78f, CreativeType.VIDEO));
        Console.WriteLine("banner formats: " + BeldenixAdFormat.GetAdFormatsByType(AdFormat.BANNER).Length);
        Console.WriteLine("unity version: " + UnityEngineVersion.current + " " + UnityEngineVersion.current.releaseStream);
        // The template carries the VAST macros CONTENTPLAYHEAD and ASSETURI. The call supplies an
        // asset URL and a playhead value of 75.5 for them.
        Console.WriteLine("macro url: " + BeldenixVast.ParseUrl("http://127.0.0.1/t?p=[CONTENTPLAYHEAD]&a=[ASSETURI]", "http://127.0.0.1/a.mp4", 75.5));
        Console.WriteLine("hue of orange: " + SdkUtils.GetHue(1f, 0.5f, 0f));
        Console.WriteLine("mesh vertices: " + SdkUtils.CreateMesh(2, 0f, Axis.X, Curvature.CONCAVE).vertices.Length);
        Console.WriteLine("shortest angle 350->10: " + BeldenixFunctions.ShortestAngle(350f, 10f));
        Console.WriteLine("custom render pipeline: " + BeldenixRenderPipelineUtil.IsUsingCustomRenderPipeline());
        SynchronizedQueue<string> queue = new SynchronizedQueue<string>();
        queue.Enqueue("item");
        Console.WriteLine("queue: " + queue.Dequeue());
    }

    /// <summary>
    /// Points ad asset storage at a temp directory and resets it, requests five assets with disk
    /// and memory storage, and waits up to 20 seconds for four of them to be ready.
    /// </summary>
    private static void AdAssets()
    {
        Console.WriteLine("-- ad assets");
        string dir = Path.Combine(Path.GetTempPath(), "beldenix-example-assets");
        BeldenixAdAssets.SetFilesDirectory(dir);
        BeldenixAdAssets.ResetDirectory();
        BeldenixAdAsset image = Asset(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Disk);
        BeldenixAdAsset imageInMemory = Asset(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Memory);
        BeldenixAdAsset video = Asset(BeldenixAdAsset.AdFormat.Video16x9, BeldenixAdAsset.StorageKind.Disk);
        BeldenixAdAsset videoInMemory = Asset(BeldenixAdAsset.AdFormat.Video4x3, BeldenixAdAsset.StorageKind.Memory);
        Asset(BeldenixAdAsset.AdFormat.Banner970x250, BeldenixAdAsset.StorageKind.Disk);
        EngineHost.RunUntil(() => new[] { image, imageInMemory, video, videoInMemory }.All(a => a.IsReady()), 20f);
        // Data?.Length prints nothing when the in-memory asset holds no data.
        Console.WriteLine("image file: " + image.FilePath + ", in memory: " + imageInMemory.Data?.Length + " bytes, video: " + video.VideoDuration + " s");
        EngineHost.Run(2.5f);
        // After a pause, the video's playback is reported at position zero and then at its full
        // duration, and a click is emitted on the image. Time is then left for the resulting
        // status output.
        video.SetVideoPlaybackInfo(true, 0f);
        video.SetVideoPlaybackInfo(true, video.VideoDuration);
        image.EmitClick();
        EngineHost.Run(1.5f);
        // RemoveAdAsset's result is printed for the disk image before the rest are removed
        // together.
        Console.WriteLine("removed: " + BeldenixAdAssets.RemoveAdAsset(image));
        BeldenixAdAssets.RemoveAllAdAssets();
    }

    /// <summary>
    /// Requests an asset with the third argument set to true. Every status change is printed,
    /// tagged with the format and storage captured for that asset.
    /// </summary>
    private static BeldenixAdAsset Asset(BeldenixAdAsset.AdFormat format, BeldenixAdAsset.StorageKind storage)
    {
        BeldenixAdAsset asset = BeldenixAdAssets.RequestAdAsset(format, storage, true);
        asset.StatusChangeEvent += status => Console.WriteLine($"[asset] {format} {storage}: {status}");
        return asset;
    }

    /// <summary>
    /// Downloads one known asset twice, into memory and to a file, through a downloader whose cache
    /// is a temp directory. It then queries and empties that cache.
    /// </summary>
    private static void Downloader(string api)
    {
        Console.WriteLine("-- downloader");
        BeldenixDownloader downloader = new BeldenixDownloader(Path.Combine(Path.GetTempPath(), "beldenix-example-cache"));
        string url = api + "/assets/banner-300x250.png";
        // Task.Run with .Result blocks Main until each download finishes on the thread pool; no
        // frames run meanwhile.
        BeldenixDownloader.DownloadResult memory = Task.Run(() => downloader.DownloadFile(url)).Result;
        BeldenixDownloader.DownloadResult file = Task.Run(() => downloader.DownloadCompleteFile(url)).Result;
        Console.WriteLine($"memory: {memory.Success} {memory.Data?.Length} bytes; file: {file.Success} {file.FilePath}");
        // Interpolation holes are evaluated left to right, so the cache is checked and measured
        // before DeleteCachedUrl and ClearCache run.
        Console.WriteLine($"cached: {downloader.IsUrlCached(url)}, size: {downloader.GetCacheSize()}, deleted: {downloader.DeleteCachedUrl(url)}, cleared: {downloader.ClearCache()}");
    }
}
