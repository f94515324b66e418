/*
 * Checks video placements end to end against the AdServer. One test lets the served video play and
 * waits for the tracking URLs the server logs. The other serves a broken video from a copied
 * inventory on its own server and expects error tracking and no loaded event.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class VideoTests
    {
        [Fact]
        public void VastVideoPlaysWithStartQuartileAndImpressionTracking()
        {
            TestHost.NewScene();
            BeldenixPlacement video = TestHost.Quad("Video", TestHost.Video, Vector3.zero);
            TestHost.StartSdk();
            Assert.True(TestHost.WaitFor("PlacementLoaded:Video"));
            BeldenixAdContentVideo content = (BeldenixAdContentVideo)video.currentContent;
            Assert.True(content.videoPlayer.isPlaying);
            // The length must be 2.0 seconds to 3 decimal places.
            Assert.Equal(2.0, content.videoPlayer.length, 3);
            // The third quartile is awaited first with a longer timeout; the earlier URLs should
            // be logged by then, so each gets the default 5 seconds.
            Assert.True(TestHost.WaitForRequest("/track/vast-thirdQuartile", 10f));
            foreach (string url in new[] { "/track/impression?ad=vast-video", "/track/vast-start", "/track/vast-firstQuartile", "/track/vast-midpoint", "/track/start?ad=video", "/track/midPoint?ad=video" })
            {
                Assert.True(TestHost.WaitForRequest(url), url);
            }
            // Completion needs the whole clip to play, so it gets 10 seconds.
            Assert.True(TestHost.WaitForRequest("/track/vast-complete", 10f));
        }

        [Fact]
        public void AVideoThatFailsToLoadSendsTheVastErrorUrls()
        {
            // Working on a copy leaves the shared inventory intact for the other tests.
            string inventory = CopyInventory();
            // Three bytes replace the video file so it cannot load as a video.
            File.WriteAllBytes(Path.Combine(inventory, "assets", "video.mp4"), new byte[] { 1, 2, 3 });
            Beldenix.AdServerStandIn.AdServer server = Beldenix.AdServerStandIn.AdServer.Start(0, inventory);
            try
            {
                TestHost.NewScene();
                TestHost.Quad("Video", TestHost.Video, Vector3.zero);
                TestHost.StartSdk(server.BaseUrl);
                // This server's own log is polled, since TestHost.Requests reads only the shared
                // server.
                Assert.True(EngineHost.RunUntil(() => System.Linq.Enumerable.Any(server.Requests, line => line.Contains("/track/error")), 10f));
                Assert.DoesNotContain("PlacementLoaded:Video", TestHost.Events);
            }
            finally
            {
                // Stopped in finally so a failed assertion still shuts this server down.
                server.Stop();
            }
        }

        internal static string CopyInventory()
        {
            // A new GUID per call gives every copy its own temp folder; GetRelativePath keeps the
            // subfolder layout.
            string copy = Path.Combine(Path.GetTempPath(), "beldenix-inventory-" + System.Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(TestHost.Inventory, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(TestHost.Inventory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }
    }
}
