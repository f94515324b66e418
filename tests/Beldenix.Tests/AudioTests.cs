/*
 * Exercises audio ads on canvas placements: loading the VAST and its companion, playing through,
 * muting, choosing a slot and cancelling. Each test builds a fresh scene with its placements
 * before starting the SDK. It then follows the ad through the event names that TestHost.Events
 * records and the tracking URLs that the test server receives. The last test runs its own ad
 * server over a copied inventory, so it can put in a broken VAST file without touching the shared
 * one.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class AudioTests
    {
        [Fact]
        public void AudioAdLoadsItsVastAndCompanionPlaysThroughAndAMutedOneIsIncomplete()
        {
            TestHost.NewScene();
            // The placement uses the audio format, and its second vector, 300x250, equals the size
            // requested below.
            BeldenixPlacementAudio slot = TestHost.CanvasPlacement<BeldenixPlacementAudio>("Audio", TestHost.Audio, new Vector2(640f, 360f), new Vector2(300f, 250f));
            TestHost.StartSdk();
            bool? replaced = null, result = null;
            // The test waits for AudioAdReadyToPlay from this first request before it makes the
            // second one.
            Assert.True(BeldenixSDK.RequestAudioAd(new Vector2(300f, 250f), false, true, done => replaced = done));
            Assert.True(TestHost.WaitFor("AudioAdReadyToPlay"));
            Assert.True(BeldenixSDK.RequestAudioAd(new Vector2(300f, 250f), true, true, done => result = done));
            // Once the second request takes over, the first request's callback has been called
            // with false.
            Assert.False(replaced);
            Assert.True(EngineHost.RunUntil(() => result != null, 10f));
            Assert.True(result);
            // With Ready and Impression events filtered out, the rest must show one ad request,
            // then load, ready, play and a finished playthrough, in this order.
            Assert.Equal(new[] { "AdRequest:" + TestHost.Audio, "LoadAudioAd", "AudioAdReadyToPlay", "PlayAudioAd", "FinishAudioAd:True" },
                TestHost.Events.FindAll(e => e != "Ready" && !e.StartsWith("Impression")));
            // The companion image is shown in the slot's RawImage at a width of 300 pixels.
            Assert.Equal(300, slot.rawImage.texture.width);
            foreach (string url in new[] { "/track/impression?ad=vast-audio", "/track/vast-audio-start", "/track/vast-audio-firstQuartile", "/track/vast-audio-midpoint", "/track/vast-audio-thirdQuartile", "/track/vast-audio-complete", "/track/companion-view" })
            {
                Assert.True(TestHost.WaitForRequest(url), url);
            }

            TestHost.Events.Clear();
            result = null;
            // This time the last flag is false. Waiting for progress above zero makes sure
            // playback has begun before the tap.
            BeldenixSDK.RequestAudioAd(new Vector2(300f, 250f), true, false, done => result = done);
            Assert.True(EngineHost.RunUntil(() => slot.progress > 0f, 10f));
            // Tapping the slot's first child mutes the ad. The ad then ends incomplete, reports
            // false and sends the mute tracking.
            TestHost.Tap(slot.transform.GetChild(0).position);
            Assert.True(slot.muted);
            Assert.True(EngineHost.RunUntil(() => result != null, 10f));
            Assert.False(result);
            Assert.Contains("AudioAdIncompletePlaythrough", TestHost.Events);
            Assert.Contains("FinishAudioAd:False", TestHost.Events);
            Assert.True(TestHost.WaitForRequest("/track/vast-audio-mute"));
        }

        [Fact]
        public void TheSlotWhoseShapeIsClosestIsPickedAndALaterRequestOnAnotherSlotCancelsIt()
        {
            TestHost.NewScene();
            TestHost.CanvasPlacement<BeldenixPlacementAudio>("Square", TestHost.Audio, new Vector2(300f, 300f), new Vector2(300f, 250f));
            BeldenixPlacementAudio wide = TestHost.CanvasPlacement<BeldenixPlacementAudio>("Wide", "cl627mgs6000109li0o630gm6", new Vector2(900f, 300f), new Vector2(728f, 90f));
            TestHost.StartSdk();
            // For a 320x50 request (aspect 6.4) the wide 728x90 slot (about 8.1) is expected to be
            // picked over the square slot's 300x250 (1.2).
            Assert.True(BeldenixSDK.RequestAudioAd(new Vector2(320f, 50f), false));
            Assert.True(((BeldenixAdContentAudio)wide.currentContent).hasPendingRequest);
            // A second request that suits the square slot wins. The wide slot's pending request is
            // cancelled with AnotherAudioAdActive and never sends its ad request.
            Assert.True(BeldenixSDK.RequestAudioAd(new Vector2(300f, 250f), false));
            Assert.True(TestHost.WaitFor("AudioAdReadyToPlay"));
            Assert.True(TestHost.WaitFor("CancelAudioAd:AnotherAudioAdActive"));
            Assert.DoesNotContain("AdRequest:cl627mgs6000109li0o630gm6", TestHost.Events);
        }

        [Fact]
        public void AnInvalidVastDocumentCancelsWithInvalidData()
        {
            string inventory = VideoTests.CopyInventory();
            // Overwrites the copied audio VAST with an InLine ad that has no creatives.
            File.WriteAllText(Path.Combine(inventory, "assets", "vast-audio.xml"), "<VAST version=\"3.0\"><Ad><InLine></InLine></Ad></VAST>");
            Beldenix.AdServerStandIn.AdServer server = Beldenix.AdServerStandIn.AdServer.Start(0, inventory);
            try
            {
                TestHost.NewScene();
                TestHost.CanvasPlacement<BeldenixPlacementAudio>("Audio", TestHost.Audio, new Vector2(640f, 360f), new Vector2(300f, 250f));
                TestHost.StartSdk(server.BaseUrl);
                bool? result = null;
                BeldenixSDK.RequestAudioAd(new Vector2(300f, 250f), true, true, done => result = done);
                Assert.True(TestHost.WaitFor("CancelAudioAd:InvalidData"));
                Assert.False(result);
            }
            finally
            {
                // The server is stopped in finally, so a failed assertion does not leave it
                // running.
                server.Stop();
            }
        }
    }
}
