/*
 * Checks how pooled ad contents are shared among banner placements. It covers a per-format
 * maximum, the global maximum when no per-format one is set, channels sharing one content, and the
 * None and Force pool modes. Counts come from the content manager after a short run of frames.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class PoolTests
    {
        /// <summary>
        /// Places the banner quads side by side at x = i - 1, so three of them sit at -1, 0 and 1,
        /// all on the given channel.
        /// </summary>
        private static BeldenixPlacement[] Banners(int count, bool pooled, int channel = 0)
        {
            return Enumerable.Range(0, count).Select(i =>
            {
                BeldenixPlacement placement = TestHost.Quad("Banner" + i, TestHost.Banner, new Vector3(i - 1f, 0f, 0f), pooled);
                placement.adChannelNumber = channel;
                return placement;
            }).ToArray();
        }

        private static int BannerContents()
        {
            // Counts only the contents of the test banner format and ignores any others the
            // manager holds.
            return BeldenixSDK.ContentManager.adContents.Count(c => c.adFormat.GetId() == TestHost.Banner);
        }

        [Fact]
        public void PlacementsOfOneFormatShareThePooledContentsUpToTheFormatsMaximum()
        {
            TestHost.NewScene();
            BeldenixPlacement[] banners = Banners(3, true);
            TestHost.StartSdk();
            Assert.True(EngineHost.RunUntil(() => banners.All(TestHost.Loaded), 10f));
            EngineHost.Frame();
            // There are three placements, but the banner's configured maximum of 2 caps the
            // contents, so two placements share one content.
            Assert.Equal(2, BannerContents());
            Assert.Equal(2, banners.Select(b => b.mainAdContent).Distinct().Count());
            Assert.All(banners, b => Assert.NotNull(b.GetComponent<Renderer>().material.mainTexture));

            // A placement that takes a content already loaded reports it once too.
            BeldenixPlacement late = TestHost.Quad("Late", TestHost.Banner, new Vector3(0f, 1f, 0f), true);
            Assert.True(EngineHost.RunUntil(() => TestHost.Loaded(late), 5f));
            // The extra half second gives any duplicate loaded event or extra content time to
            // appear.
            EngineHost.Run(0.5f);
            Assert.Equal(2, BannerContents());
            Assert.All(banners, b => Assert.Contains("PlacementLoaded:" + b.name, TestHost.Events));
            Assert.Single(TestHost.Events, "PlacementLoaded:Late");
        }

        [Fact]
        public void WithoutAnExplicitMaximumTheGlobalOneIsSharedAndChannelsCountOnce()
        {
            TestHost.NewScene();
            TestHost.StartSdk();
            // With the per-format maxima cleared, only MaxActiveAdContents applies, which caps the
            // banner contents at 2.
            BeldenixSDK.ExplicitMaxActiveAdContentsByFormat.Clear();
            BeldenixSDK.MaxActiveAdContents = 2;
            Banners(3, true);
            EngineHost.Run(0.3f);
            Assert.Equal(2, BannerContents());

            TestHost.NewScene();
            TestHost.StartSdk();
            BeldenixSDK.ExplicitMaxActiveAdContentsByFormat.Clear();
            BeldenixSDK.MaxActiveAdContents = 10;
            BeldenixPlacement[] channel = Banners(2, true, 5);
            Banners(1, true);
            EngineHost.Run(0.3f);
            Assert.Equal(2, BannerContents());
            // Channel 5's two placements share one content and the channel 0 placement takes
            // another. So only 2 exist even though 10 are allowed.
            Assert.Same(channel[0].mainAdContent, channel[1].mainAdContent);
        }

        [Fact]
        public void OverrideModeNoneGivesEachPlacementItsOwnContentAndForcePoolsEvenUnpooledOnes()
        {
            TestHost.NewScene();
            TestHost.StartSdk();
            // Under None, pooling is ignored even for pooled placements, so each of the three gets
            // its own content.
            BeldenixSDK.AdContentPoolMode = OverrideMode.None;
            Banners(3, true);
            EngineHost.Run(0.3f);
            Assert.Equal(3, BannerContents());

            TestHost.NewScene();
            TestHost.StartSdk();
            BeldenixSDK.AdContentPoolMode = OverrideMode.Force;
            Banners(3, false);
            EngineHost.Run(0.3f);
            // Force pools even unpooled placements. The configured banner maximum of 2 applies
            // again because the per-format maxima were not cleared here.
            Assert.Equal(2, BannerContents());
        }
    }
}
