/*
 * Exercises placements end to end against the test ad server. It covers a banner loading onto a
 * quad renderer or a canvas image, no-ad versus failed requests, periodic refresh, HTML content in
 * the desktop web view, visibility by frustum and by raycast, observer thresholds, taps, and
 * mapping a hit to ad pixels. Most tests build a scene, add placements, start the SDK, and then
 * wait for recorded "Kind:name" events and for tracking requests the server saw, sometimes
 * checking the order they came in.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class PlacementTests
    {
        [Fact]
        public void BannerLoadsItsImageOntoTheRendererWithLoadedEventsAndTracking()
        {
            TestHost.NewScene();
            BeldenixPlacement banner = TestHost.Quad("Banner", TestHost.Banner, Vector3.zero);
            TestHost.StartSdk();
            Assert.True(TestHost.WaitFor("PlacementLoaded:Banner"));
            EngineHost.Frame();
            // The material is read one frame after PlacementLoaded, so this checks the texture the
            // renderer ends up showing.
            Texture texture = banner.GetComponent<Renderer>().material.mainTexture;
            Assert.Equal(300, texture.width);
            Assert.Equal(250, texture.height);
            Assert.Contains("AdContentLoaded:" + TestHost.Banner, TestHost.Events);
            Assert.Contains("AdRequest:" + TestHost.Banner, TestHost.Events);
            Assert.True(TestHost.WaitForRequest("/track/loaded?ad=banner"));
        }

        [Fact]
        public void NoAdAndFailedRequestsRaiseTheirEvents()
        {
            TestHost.NewScene();
            TestHost.Quad("Billboard", TestHost.NoAdFormat, Vector3.zero);
            TestHost.StartSdk();
            Assert.True(TestHost.WaitFor("PlacementNoAd:Billboard"));
            Assert.Contains("AdContentNoAd:" + TestHost.NoAdFormat, TestHost.Events);
            // A no-ad answer is an outcome of its own and must not also count as a failure.
            Assert.DoesNotContain(TestHost.Events, e => e.StartsWith("PlacementFailed"));

            TestHost.NewScene();
            TestHost.Quad("Banner", TestHost.Banner, Vector3.zero);
            // A base URL under /missing makes the ad request fail, which gives the opposite
            // outcome from the first half.
            TestHost.StartSdk(TestHost.Server.BaseUrl + "/missing");
            Assert.True(TestHost.WaitFor("PlacementFailed:Banner"));
            Assert.DoesNotContain(TestHost.Events, e => e.StartsWith("PlacementNoAd"));
        }

        [Fact]
        public void AnAdAsksAgainAfterItsRefreshIntervalWhileItStaysShown()
        {
            string inventory = VideoTests.CopyInventory();
            string ad = System.IO.Path.Combine(inventory, "ads", TestHost.Banner + ".json");
            // Only the copied inventory is edited, by plain text replacement. The search string
            // must match the file's exact spacing, or the interval stays 0 and no refresh happens.
            System.IO.File.WriteAllText(ad, System.IO.File.ReadAllText(ad).Replace("\"refreshInterval\": 0", "\"refreshInterval\": 1"));
            // A separate server serves the edited copy, and the finally block stops it even when
            // an assertion fails.
            Beldenix.AdServerStandIn.AdServer server = Beldenix.AdServerStandIn.AdServer.Start(0, inventory);
            try
            {
                TestHost.NewScene();
                BeldenixPlacement banner = TestHost.Quad("Banner", TestHost.Banner, Vector3.zero);
                TestHost.StartSdk(server.BaseUrl);
                Assert.True(TestHost.WaitFor("PlacementLoaded:Banner"));
                // Two loads and two requests within 5 seconds show one refresh cycle. Loaded
                // staying true afterwards shows the placement keeps its ad through it.
                Assert.True(EngineHost.RunUntil(() => TestHost.Events.Count(e => e == "PlacementLoaded:Banner") == 2, 5f));
                Assert.Equal(2, TestHost.Events.Count(e => e == "AdRequest:" + TestHost.Banner));
                Assert.True(TestHost.Loaded(banner));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void HtmlBannerRunsInTheDesktopWebViewAndItsClickReportsTheVisitedLink()
        {
            TestHost.NewScene();
            // The canvas placement is centred at screen point (640, 600) with a size of 728 by 90,
            // so the tap below lands on it.
            BeldenixPlacement html = TestHost.CanvasPlacement<BeldenixPlacement>("Html", TestHost.Html, new Vector2(640f, 600f), new Vector2(728f, 90f));
            TestHost.StartSdk();
            Assert.True(TestHost.WaitFor("PlacementLoaded:Html"));
            EngineHost.Frame();
            // The web view texture takes the placement's 728-pixel width.
            Assert.Equal(728, html.rawImage.texture.width);

            TestHost.Tap(new Vector2(640f, 600f));
            Assert.True(TestHost.WaitFor("AdContentClicked:" + TestHost.Html));
            // Exactly one URL is opened, the click link from the HTML content.
            Assert.Equal(new[] { TestHost.Server.BaseUrl + "/click/html" }, TestHost.OpenedUrls);
            Assert.Contains("PlacementClicked:Html", TestHost.Events);
            Assert.True(TestHost.WaitForRequest("/track/clicked?ad=html"));
        }

        [Fact]
        public void VisiblePlacementBecomesVisibleThenViewableWithTrackingWhileOneFacingAwayDoesNot()
        {
            TestHost.NewScene();
            TestHost.Quad("Front", TestHost.Banner, new Vector3(-1f, 0f, 0f));
            BeldenixPlacement back = TestHost.Quad("Back", TestHost.Banner, new Vector3(1f, 0f, 0f));
            // A 180-degree turn about y makes Back face away, so it must never become visible even
            // though it is in view.
            back.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            TestHost.StartSdk();
            Assert.True(TestHost.WaitFor("PlacementVisible:Front"));
            Assert.True(TestHost.WaitFor("PlacementViewable:Front"));
            int visible = TestHost.Events.IndexOf("PlacementVisible:Front");
            // Visible must be raised before viewable for the same placement.
            Assert.True(visible < TestHost.Events.IndexOf("PlacementViewable:Front"));
            Assert.Contains("AdContentViewable:" + TestHost.Banner, TestHost.Events);
            Assert.True(TestHost.WaitForRequest("/track/viewable?ad=banner"));
            Assert.NotEmpty(TestHost.Requests("/track/visible?ad=banner"));
            // The "PlacementVis" prefix matches both the visible and the viewable event, so Back
            // gets neither.
            Assert.DoesNotContain(TestHost.Events, e => e.EndsWith(":Back") && e.StartsWith("PlacementVis"));
        }

        [Fact]
        public void RaycastVisibilityCountsAnOccludedPlacementAsNotViewable()
        {
            TestHost.NewScene();
            // Switches the SDK to raycast visibility. The finally block restores the default so
            // later tests are unaffected.
            BeldenixSDK.UseSlowVisibilityComputing = true;
            try
            {
                TestHost.Quad("Open", TestHost.Banner, new Vector3(-1f, 0f, 0f));
                TestHost.Quad("Hidden", TestHost.Banner, new Vector3(1f, 0f, 0f));
                GameObject wall = new GameObject("Wall");
                // The thin 2 by 2 collider sits in front of Hidden at x 1 and covers it, while
                // Open at x -1 is left clear.
                wall.transform.position = new Vector3(1f, 0f, -1f);
                wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.1f);
                TestHost.StartSdk();
                Assert.True(TestHost.WaitFor("PlacementViewable:Open"));
                Assert.DoesNotContain(TestHost.Events, e => e.StartsWith("PlacementVis") && e.EndsWith(":Hidden"));

                // The SDK here measures by raycasts, so this updater's points query is the only one out.
                // A placement destroyed while it is out must not shift the values of the ones after it.
                BeldenixPlacement gone = TestHost.Quad("Gone", TestHost.Banner, new Vector3(-10f, -10f, 0f));
                BeldenixPlacement canvas = TestHost.CanvasPlacement<BeldenixPlacement>("Canvas", TestHost.Banner, new Vector2(640f, 360f), new Vector2(300f, 250f));
                // Each observer pairs by index with the placement at the same position in the
                // array passed next.
                PlacementObserver<BeldenixPlacement>[] observers = { new PlacementObserver<BeldenixPlacement>(gone), new PlacementObserver<BeldenixPlacement>(canvas) };
                new BeldenixVisibilityStatsUpdater().ComputePlacementsVisibilityPerSecond(new[] { gone, canvas }, observers);
                // Gone is destroyed after the query is issued, while its result is still pending.
                Object.DestroyImmediate(gone.gameObject);
                Assert.True(EngineHost.RunUntil(() => observers[1].square > 0f, 5f));
                // The unobstructed canvas placement, next in order after the destroyed one, must
                // still get its own full viewability of 1.
                Assert.Equal(1f, observers[1].viewability);
            }
            finally
            {
                BeldenixSDK.UseSlowVisibilityComputing = false;
            }
        }

        [Fact]
        public void ObserverThresholdsAreStrictAndTheEndNeedsOneSecondOfValidViewing()
        {
            // The observer is generic over the placement type, so a plain string id is enough here
            // and no scene is needed.
            PlacementObserver<string> observer = new PlacementObserver<string>("ad");
            int starts = 0, ends = 0;
            observer.ProgressStartEvent += s => starts++;
            observer.ProgressEndEvent += s => ends++;
            observer.StartReceivingStats();
            // Each of the first three statuses puts exactly one value on its threshold (0.2, then
            // 0.015, then 0.25) with the others above. Because the thresholds are strict, none of
            // them starts progress.
            observer.UpdatePlacementStatus(0.2f, 0.5f, 0.5f);
            observer.UpdatePlacementProgressCapture(2f, 1f);
            observer.UpdatePlacementStatus(0.5f, 0.015f, 0.5f);
            observer.UpdatePlacementProgressCapture(2f, 1f);
            observer.UpdatePlacementStatus(0.5f, 0.5f, 0.25f);
            observer.UpdatePlacementProgressCapture(2f, 1f);
            Assert.Equal(0, starts);

            // Every value now sits just above its threshold, so progress can begin.
            observer.UpdatePlacementStatus(0.21f, 0.016f, 0.26f);
            observer.UpdatePlacementProgressCapture(0.6f, 1f);
            observer.UpdatePlacementProgressCapture(0.6f, 2f);
            // The two captures so far raise the start but not yet the end.
            Assert.Equal((1, 0), (starts, ends));
            observer.UpdatePlacementProgressCapture(0.5f, 1f);
            observer.UpdatePlacementProgressCapture(5f, 1f);
            // Only after two further captures does exactly one end follow.
            Assert.Equal((1, 1), (starts, ends));
        }

        [Fact]
        public void TapOnA3DPlacementOpensTheClickUrlAndSendsClickTracking()
        {
            Camera camera = TestHost.NewScene();
            BeldenixPlacement banner = TestHost.Quad("Banner", TestHost.Banner, new Vector3(1f, 0.5f, 0f));
            TestHost.StartSdk();
            Assert.True(TestHost.WaitFor("PlacementLoaded:Banner"));

            // A tap at (100, 100) misses the banner, so no URL is opened.
            TestHost.Tap(new Vector2(100f, 100f));
            Assert.Empty(TestHost.OpenedUrls);

            // Projecting the banner's world position through the camera gives a screen point that
            // hits it.
            TestHost.Tap(camera.WorldToScreenPoint(banner.transform.position));
            Assert.Equal(new[] { TestHost.Server.BaseUrl + "/click/banner" }, TestHost.OpenedUrls);
            Assert.Contains("PlacementClicked:Banner", TestHost.Events);
            Assert.Contains("AdContentClicked:" + TestHost.Banner, TestHost.Events);
            Assert.True(TestHost.WaitForRequest("/track/clicked?ad=banner"));
        }

        [Fact]
        public void PixelCoordinatesOfAHitCountFromTheTopLeftOfTheAd()
        {
            TestHost.NewScene();
            BeldenixPlacement banner = TestHost.Quad("Banner", TestHost.Banner, Vector3.zero);
            // Doubling the x scale makes the quad 2 units wide in world space.
            banner.transform.localScale = new Vector3(2f, 1f, 1f);
            // The world point (-0.5, 0.25) is local (-0.25, 0.25). A quarter across from the left
            // edge gives 0.25 × 300 = 75, and a quarter down from the top edge at 0.5 gives 0.25 ×
            // 250 = 62.5, matching the 300 by 250 banner image.
            Vector2 pixel = banner.CalculatePixelCoordinates(new Vector3(-0.5f, 0.25f, 0f));
            Assert.Equal(75f, pixel.x, 3);
            Assert.Equal(62.5f, pixel.y, 3);
        }
    }
}
