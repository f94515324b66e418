/*
 * Drives ad assets through the SDK against the test server and checks their statuses, stored data,
 * tracking calls and removal. Each test starts a fresh scene and SDK and points the asset store at
 * a shared temporary folder. It then pumps engine frames with EngineHost.RunUntil until a
 * condition holds or the given limit runs out. Status lists are attached right after each request,
 * so they record status changes in the order the asset raises them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class AdAssetTests
    {
        /// <summary>
        /// Both tests share one folder under the system temp path, and the first test empties it
        /// with ResetDirectory before it makes any request.
        /// </summary>
        private static readonly string Directory = Path.Combine(Path.GetTempPath(), "beldenix-test-assets");

        /// <summary>
        /// Subscribes the given list right after the request, so the list collects each later
        /// status change in the order it is raised.
        /// </summary>
        private static BeldenixAdAsset Request(BeldenixAdAsset.AdFormat format, BeldenixAdAsset.StorageKind storage, List<BeldenixAdAsset.Status> statuses)
        {
            BeldenixAdAsset asset = BeldenixAdAssets.RequestAdAsset(format, storage, true);
            asset.StatusChangeEvent += statuses.Add;
            return asset;
        }

        [Fact]
        public void ImageAndVideoAssetsOnDiskAndInMemoryBecomeReadyAndSendTheirTracking()
        {
            TestHost.NewScene();
            TestHost.StartSdk();
            BeldenixAdAssets.SetFilesDirectory(Directory);
            BeldenixAdAssets.ResetDirectory();
            List<BeldenixAdAsset.Status> statuses = new List<BeldenixAdAsset.Status>();
            BeldenixAdAsset image = Request(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Disk, statuses);
            BeldenixAdAsset imageInMemory = Request(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Memory, new List<BeldenixAdAsset.Status>());
            BeldenixAdAsset video = Request(BeldenixAdAsset.AdFormat.Video16x9, BeldenixAdAsset.StorageKind.Disk, new List<BeldenixAdAsset.Status>());
            BeldenixAdAsset videoInMemory = Request(BeldenixAdAsset.AdFormat.Video4x3, BeldenixAdAsset.StorageKind.Memory, new List<BeldenixAdAsset.Status>());
            BeldenixAdAsset[] assets = { image, imageInMemory, video, videoInMemory };
            // All four assets (image and video, each on disk and in memory) must be ready before
            // the engine loop's limit of 15 runs out.
            Assert.True(EngineHost.RunUntil(() => assets.All(a => a.IsReady()), 15f));

            // Only the disk image's list is checked: it must pass every stage from AdRequest to
            // AssetReady, in this order and with no other status between them.
            Assert.Equal(new[] { BeldenixAdAsset.Status.AdRequest, BeldenixAdAsset.Status.AdRequestSuccess, BeldenixAdAsset.Status.ResolveAssetUrl,
                BeldenixAdAsset.Status.AssetUrlResolved, BeldenixAdAsset.Status.DownloadAsset, BeldenixAdAsset.Status.AssetReady }, statuses);
            Assert.True(File.Exists(image.FilePath));
            // The in-memory copy must hold exactly as many bytes as the file written for the disk
            // copy.
            Assert.Equal(new FileInfo(image.FilePath).Length, imageInMemory.Data.Length);
            // The served test video lasts 2 seconds, and the third argument makes the comparison
            // to 3 decimal places.
            Assert.Equal(2f, video.VideoDuration, 3);
            Assert.Equal(2f, videoInMemory.VideoDuration, 3);
            // Counts the banner fetches made so far, so the check below can show that a repeat
            // request for the same banner adds none.
            int fetched = TestHost.Requests("/assets/banner-300x250.png").Count;
            BeldenixAdAsset sameInMemory = Request(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Memory, new List<BeldenixAdAsset.Status>());
            Assert.True(EngineHost.RunUntil(() => sameInMemory.IsReady(), 5f));
            // RunUntil must return false here: within the limit of 1 the request count never
            // grows, so the repeat request is served without a new download.
            Assert.False(EngineHost.RunUntil(() => TestHost.Requests("/assets/banner-300x250.png").Count > fetched, 1f));

            // The image sends its visible ping first and the viewable one later, and the viewable
            // wait gets a longer limit of 8.
            Assert.True(TestHost.WaitForRequest("/track/visible?ad=banner"));
            Assert.True(TestHost.WaitForRequest("/track/viewable?ad=banner", 8f));
            // Reporting playback at 0 and then at 1.99 of the 2-second video must trigger the
            // start, thirdQuartile and complete tracking that is checked below.
            video.SetVideoPlaybackInfo(true, 0f);
            video.SetVideoPlaybackInfo(true, 1.99f);
            // A click must open the banner's click URL exactly once and also send its clicked
            // tracking.
            image.EmitClick();
            Assert.Equal(new[] { TestHost.Server.BaseUrl + "/click/banner" }, TestHost.OpenedUrls);
            foreach (string url in new[] { "/track/vast-start", "/track/start?ad=video", "/track/thirdQuartile?ad=video", "/track/complete?ad=video", "/track/clicked?ad=banner", "/track/impression?ad=vast-video" })
            {
                Assert.True(TestHost.WaitForRequest(url), url);
            }

            // The video's path is saved first, so its file can still be checked after
            // RemoveAllAdAssets.
            string file = video.FilePath;
            // Removing one asset deletes only that asset's file; the video's file stays until
            // RemoveAllAdAssets.
            Assert.True(BeldenixAdAssets.RemoveAdAsset(image));
            Assert.False(File.Exists(image.FilePath));
            Assert.True(File.Exists(file));
            BeldenixAdAssets.RemoveAllAdAssets();
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void NoAdAndFailedRequestsEndInTheirStatuses()
        {
            TestHost.NewScene();
            TestHost.StartSdk();
            BeldenixAdAssets.SetFilesDirectory(Directory);
            List<BeldenixAdAsset.Status> noAd = new List<BeldenixAdAsset.Status>();
            // The 970x250 banner request is expected to end in NoAd rather than in a failure.
            Request(BeldenixAdAsset.AdFormat.Banner970x250, BeldenixAdAsset.StorageKind.Disk, noAd);
            Assert.True(EngineHost.RunUntil(() => noAd.Contains(BeldenixAdAsset.Status.NoAd), 5f));

            TestHost.NewScene();
            // The SDK is restarted with a base URL under /missing, so the ad request itself fails
            // and ends in AdRequestFailed.
            TestHost.StartSdk(TestHost.Server.BaseUrl + "/missing");
            List<BeldenixAdAsset.Status> failed = new List<BeldenixAdAsset.Status>();
            Request(BeldenixAdAsset.AdFormat.Banner300x250, BeldenixAdAsset.StorageKind.Memory, failed);
            Assert.True(EngineHost.RunUntil(() => failed.Contains(BeldenixAdAsset.Status.AdRequestFailed), 5f));
        }
    }
}
