/*
 * Unit tests for the SDK's helpers: VAST parsing and URL macros, ad format look-ups, Unity version
 * parsing, curved geometry and colours, material variants, and the video-duration, dispatcher,
 * delayed-call and queue utilities. Most of them run without the SDK. The tests that need the
 * engine loop start a fresh scene and pump frames with EngineHost.Frame or RunUntil. VAST fixtures
 * are read from the test inventory with the {base} placeholder replaced by a fixed address, so the
 * parsed URLs can be compared against plain strings.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class HelperTests
    {
        private static string Asset(string name)
        {
            return File.ReadAllText(Path.Combine(TestHost.Inventory, "assets", name)).Replace("{base}", "http://127.0.0.1:1");
        }

        [Fact]
        public void VastParsingPicksMediaCompanionAndTrackingAndWrappersMerge()
        {
            // The fixture is parsed for a 640x360 video slot. Its media URL, 2-second duration,
            // click-through, single impression and thirdQuartile event must all come through.
            BeldenixVast video = new BeldenixVast(Asset("vast-video.xml"), 640f, 360f, CreativeType.VIDEO);
            Assert.Equal("http://127.0.0.1:1/assets/video.mp4", video.MediaUrl);
            Assert.Equal(2.0, video.Duration, 3);
            Assert.Equal("http://127.0.0.1:1/click/vast-video", video.MediaClickThrough);
            Assert.Single(video.Impressions);
            Assert.Contains("thirdQuartile", video.Trackings.Keys);
            // A media file with bitrate 0 is still chosen when it is the only candidate.
            BeldenixVast noBitrate = new BeldenixVast("<VAST><Ad><InLine><Creatives><Creative><Linear><MediaFiles><MediaFile type=\"video/mp4\" bitrate=\"0\" width=\"640\" height=\"360\">http://127.0.0.1:1/zero.mp4</MediaFile></MediaFiles></Linear></Creative></Creatives></InLine></Ad></VAST>", 640f, 360f, CreativeType.VIDEO);
            Assert.Equal("http://127.0.0.1:1/zero.mp4", noBitrate.MediaUrl);

            // An audio VAST asked for as AUDIO reports WAV audio, while its CreativeType is the
            // IMAGE of its companion. That companion is 300 wide for the 300x250 request and
            // carries a creativeView tracking.
            BeldenixVast audio = new BeldenixVast(Asset("vast-audio.xml"), 300f, 250f, CreativeType.AUDIO);
            Assert.Equal(AudioType.WAV, audio.AudioType);
            Assert.Equal(CreativeType.IMAGE, audio.CreativeType);
            Assert.Equal(300, audio.CreativeWidth);
            Assert.Contains("creativeView", audio.CreativeTrackings.Keys);

            // A wrapper that carries a namespace declaration still parses and exposes its inner
            // tag URI.
            BeldenixVast wrapper = new BeldenixVast("<VAST xmlns:x=\"urn:x\"><Ad><Wrapper><VASTAdTagURI>http://127.0.0.1:1/inner</VASTAdTagURI><Impression>http://127.0.0.1:1/w</Impression></Wrapper></Ad></VAST>", 640f, 360f, CreativeType.VIDEO);
            Assert.True(wrapper.IsWrapper);
            Assert.Equal("http://127.0.0.1:1/inner", wrapper.VastAdTagUri);
            // Merging adds the wrapper's impression to the inline one, giving 2.
            video.MergeWith(wrapper);
            Assert.Equal(2, video.Impressions.Count);
        }

        [Fact]
        public void ParseUrlFillsMacrosInBothFormsAndKeepsPlayheadsWithoutAnOffset()
        {
            // 75.5 seconds becomes 00:01:15.500 with its colons escaped as %3A. Both the bracketed
            // form and the %5B...%5D form are replaced, the asset URI is URL-escaped, and the
            // error code goes in as given.
            string url = BeldenixVast.ParseUrl("http://h/?p=[CONTENTPLAYHEAD]&m=%5BMEDIAPLAYHEAD%5D&a=[ASSETURI]&e=[ERRORCODE]", "http://h/a b.mp4", 75.5, "405");
            Assert.Equal("http://h/?p=00%3A01%3A15.500&m=00%3A01%3A15.500&a=" + UnityEngine.Networking.UnityWebRequest.EscapeURL("http://h/a b.mp4") + "&e=405", url);
            // Without a playhead argument, the [CONTENTPLAYHEAD] macro is left in place.
            Assert.Equal("http://h/?p=[CONTENTPLAYHEAD]", BeldenixVast.ParseUrl("http://h/?p=[CONTENTPLAYHEAD]"));
            // The cache-busting macro becomes exactly 8 digits.
            Assert.Matches("^c=[0-9]{8}$", BeldenixVast.ParseUrl("c=[CACHEBUSTING]"));
        }

        [Fact]
        public void AdFormatLookUps()
        {
            // An aspect ratio of 1.2 maps to one format for IMAGE and to the audio format for
            // VAST.
            Assert.Equal("ckbqmk7h6000201jr92i1ctos", BeldenixAdFormat.GetAdFormat(1.2f, CreativeType.IMAGE).GetId());
            Assert.Equal(TestHost.Audio, BeldenixAdFormat.GetAdFormat(1.2f, CreativeType.VAST).GetId());
            Assert.Null(BeldenixAdFormat.GetAdFormat("unknown"));
            Assert.Equal("Video16x9", BeldenixAdFormat.GetAdFormatCode(TestHost.Video));
            // Two formats accept VIDEO, and a null media type returns all 11 formats.
            Assert.Equal(2, BeldenixAdFormat.GetAdFormatsByMediaType(CreativeType.VIDEO).Length);
            Assert.Equal(11, BeldenixAdFormat.GetAdFormatsByMediaType(null).Length);
            BeldenixAdFormat banner = BeldenixAdFormat.GetAdFormat(TestHost.Banner);
            // A banner's valid media types depend on WebviewAvailable: none without a webview and
            // only HTML with one. The flag is left false afterwards.
            BeldenixSDK.WebviewAvailable = false;
            Assert.Empty(banner.GetValidMediaTypes());
            BeldenixSDK.WebviewAvailable = true;
            Assert.Equal(new[] { CreativeType.HTML }, banner.GetValidMediaTypes());
            BeldenixSDK.WebviewAvailable = false;
            // Fitting this format into 200x100 keeps the full height of 100 and gives a width of
            // 133.33, a 4:3 shape, centred at x = (200 - 133.33) / 2 = 33.33.
            Rect rect = BeldenixAdFormat.GetAdFormat("ckbqmhu0a000001jr82qeei3p").GetAspectRatioRect(new Rect(0f, 0f, 200f, 100f));
            Assert.Equal(133.33f, rect.width, 2);
            Assert.Equal(33.33f, rect.x, 2);
        }

        [Fact]
        public void UnityVersionsParseWithTheirReleaseStream()
        {
            // The letter after the patch number picks the release stream: f gives Final, b gives
            // Beta and no letter gives Unknown. ToString returns the original input.
            UnityEngineVersion version = UnityEngineVersion.Parse("2021.3.5f1");
            Assert.Equal("2021.3.5f1", version.ToString());
            Assert.Equal(UnityEngineVersion.Stream.Final, version.releaseStream);
            Assert.Equal(UnityEngineVersion.Stream.Beta, UnityEngineVersion.Parse("2023.1.0b12").releaseStream);
            Assert.Equal(UnityEngineVersion.Stream.Unknown, UnityEngineVersion.Parse("2019.4.1").releaseStream);
            Assert.True(UnityEngineVersion.Parse("2019.4.1").Equals(new UnityEngineVersion(2019, 4, 1)));
            // A string without version numbers throws FormatException.
            Assert.Throws<System.FormatException>(() => UnityEngineVersion.Parse("unity"));
        }

        [Fact]
        public void GeometryMeshesAndColours()
        {
            // Half the unit width, bent convex about y, lands at x = z = 1/π. This matches a
            // quarter turn on a circle of radius 1/π, whose arc is (π/2)(1/π) = 0.5.
            Vector3 edge = BeldenixFunctions.GenerateCurvedVertex(new Vector3(0.5f, 0f, 0f), 10f, Axis.Y, Curvature.CONVEX);
            Assert.Equal(1f / Mathf.PI, edge.x, 3);
            Assert.Equal(1f / Mathf.PI, edge.z, 3);
            // From 10 to 350 degrees the short way is 20 degrees backwards, and -30 wraps to 330.
            Assert.Equal(-20f, BeldenixFunctions.ShortestAngle(10f, 350f), 3);
            Assert.Equal(330f, BeldenixFunctions.Clamp360(-30f), 3);
            // The counts match a 3x3 grid of vertices and 2x2 quads of two triangles each: 4 × 2 ×
            // 3 = 24 indices.
            Mesh mesh = SdkUtils.CreateMesh(2, 0f, Axis.X, Curvature.CONCAVE);
            Assert.Equal(9, mesh.vertices.Length);
            Assert.Equal(24, mesh.triangles.Length);
            Vector3 onLine = new Vector3(-1f / 6f, 0f, 0f);
            // BendMesh must move a vertex at x = -1/6 the same way that GenerateCurvedVertex does.
            Mesh bent = SdkUtils.BendMesh(new Mesh { vertices = new[] { onLine } }, 10f, Axis.Y, Curvature.CONVEX, 0f, 3);
            Assert.Equal(BeldenixFunctions.GenerateCurvedVertex(onLine, 10f, Axis.Y, Curvature.CONVEX).z, bent.vertices[0].z, 3);
            // Pure yellow has a hue of 60, and a grey has no hue and gives 0.
            Assert.Equal(60f, SdkUtils.GetHue(1f, 1f, 0f), 3);
            Assert.Equal(0f, SdkUtils.GetHue(0.5f, 0.5f, 0.5f), 3);
            // The texture for one colour is cached and comes back as the same object.
            Assert.Same(SdkUtils.GetColorTexture(1f, 0f, 1f), SdkUtils.GetColorTexture(1f, 0f, 1f));
            // The MD5 hash comes back as a 32-character string.
            Assert.Equal(32, SdkUtils.Md5Hash("x").Length);

            TestHost.NewScene();
            Camera camera = Camera.allCameras[0];
            GameObject quad = new GameObject("Quad");
            // A quad at the origin is visible to the scene's first camera, and the same quad at z
            // = -10 is not.
            Assert.True(BeldenixFunctions.IsVisible(camera, quad));
            quad.transform.position = new Vector3(0f, 0f, -10f);
            Assert.False(BeldenixFunctions.IsVisible(camera, quad));
            quad.transform.position = Vector3.zero;
            quad.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
            Vector3[] corners = new Vector3[4];
            // CalculateVisibleArea fills corners with the projected corners and returns the area,
            // which is compared within 1 to the trapezoid formula below.
            float area = BeldenixFunctions.CalculateVisibleArea(camera, quad, corners);
            // Tilted about x, the quad is seen as a trapezoid with a top edge shorter or longer than its bottom.
            Assert.Equal((corners[0].x - corners[1].x + corners[2].x - corners[3].x) / 2f * Mathf.Abs(corners[0].y - corners[2].y), area, 1f);

            quad.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The serializer is added while the mesh is set. The mesh is then cleared, so only the
            // serializer's stored data can restore it.
            BeldenixMeshSerializer serializer = quad.AddComponent<BeldenixMeshSerializer>();
            quad.GetComponent<MeshFilter>().sharedMesh = null;
            // A later load runs Awake again and rebuilds the mesh from what the first Awake stored.
            typeof(BeldenixMeshSerializer).GetMethod("Awake", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(serializer, null);
            Assert.Equal(9, quad.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
        }

        [Fact]
        public void MaterialVariantsAreCachedPerShaderAndNoRenderPipelineIsActive()
        {
            Material material = new Material(Shader.Find("Unlit/Texture")) { name = "ad" };
            // Variants are cached per source material and shader name: the same pair returns the
            // same object, and another shader gives a new one.
            Material variant = BeldenixMaterialCache.GetVariant(material, "Beldenix/Curved", null);
            Assert.Same(variant, BeldenixMaterialCache.GetVariant(material, "Beldenix/Curved", null));
            Assert.Equal("Beldenix/Curved", variant.shader.name);
            Assert.NotSame(variant, BeldenixMaterialCache.GetVariant(material, "Beldenix/Flat", null));
            // Neither a custom nor the Universal render pipeline is active in the test engine.
            Assert.False(BeldenixRenderPipelineUtil.IsUsingCustomRenderPipeline());
            Assert.False(BeldenixRenderPipelineUtil.IsUsingUniversalRenderPipeline());
        }

        [Fact]
        public void VideoDurationsQueuesDispatcherAndDelayedCalls()
        {
            TestHost.NewScene();
            TestHost.StartSdk();
            double fromBytes = 0, fromBadBytes = 0;
            // The real MP4 resolves on a later frame. Empty bytes report -1 at once, and a missing
            // path reports -1 to its callback.
            ResolveVideoDuration.ResolveFromBytes(File.ReadAllBytes(Path.Combine(TestHost.Inventory, "assets", "video.mp4")), d => fromBytes = d);
            ResolveVideoDuration.ResolveFromBytes(new byte[0], d => fromBadBytes = d);
            ResolveVideoDuration.ResolveFromPath("/no/such.mp4", d => Assert.Equal(-1, d));
            Assert.Equal(-1.0, fromBadBytes);
            Assert.True(EngineHost.RunUntil(() => fromBytes != 0, 5f));
            Assert.Equal(2.0, fromBytes, 3);

            bool ran = false;
            // Work queued from another thread does not run until the next engine frame.
            Task.Run(() => BeldenixMainThreadDispatcher.Enqueue(() => ran = true)).Wait();
            Assert.False(ran);
            EngineHost.Frame();
            Assert.True(ran);

            bool delayed = false;
            // A call delayed by 0.2 has not run after one frame, but it runs within the limit of
            // 2.
            DelayedCall.Schedule(0.2f, () => delayed = true);
            EngineHost.Frame();
            Assert.False(delayed);
            Assert.True(EngineHost.RunUntil(() => delayed, 2f));

            SynchronizedQueue<string> queue = new SynchronizedQueue<string>();
            queue.Enqueue("a");
            queue.Enqueue("b");
            // Items come out first in, first out, and Dequeue(0) on the emptied queue returns
            // null.
            Assert.Equal("a", queue.Dequeue());
            Assert.Null(queue.Dequeue(0));
            Assert.True(queue.IsEmpty());
        }
    }
}
