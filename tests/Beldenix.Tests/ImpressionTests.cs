/*
 * Checks that tracking answers from the ad server become impression events. One test runs the
 * whole SDK against the server, and the other feeds raw response strings straight into the
 * tracker.
 */
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class ImpressionTests
    {
        [Fact]
        public void AnImpressionAnswerToATrackingCallRaisesImpressionEvent()
        {
            TestHost.NewScene();
            TestHost.Quad("Banner", TestHost.Banner, Vector3.zero);
            TestHost.StartSdk();
            // Waits up to 8 seconds for the event, whose name carries the game id from the
            // server's answer.
            Assert.True(TestHost.WaitFor("Impression:demo-game", 8f));
            Assert.NotEmpty(TestHost.Requests("/track/impression?ad=banner"));
        }

        [Fact]
        public void OnlyJsonObjectsWithDataBecomeImpressions()
        {
            TestHost.NewScene();
            TestHost.StartSdk();
            ImpressionTracker tracker = BeldenixSDK.HttpProvider;
            // Of these four answers only the last one yields an event. The leading space, the
            // missing data member and the broken JSON are all dropped.
            tracker.HandleTrackingResponse(" {\"data\":{\"gameId\":\"spaced\"}}");
            tracker.HandleTrackingResponse("{\"message\":\"no data\"}");
            tracker.HandleTrackingResponse("{broken");
            tracker.HandleTrackingResponse("{\"data\":{\"gameId\":\"g\",\"adFormatId\":\"" + TestHost.Video + "\"}}");
            BeldenixImpressionData impression = null;
            System.Action<BeldenixImpressionData> capture = data => impression = data;
            // The handler is subscribed after the responses were handled and still captures one,
            // so impressions are delivered on the next frame rather than inside
            // HandleTrackingResponse.
            tracker.ImpressionEvent += capture;
            EngineHost.Frame();
            tracker.ImpressionEvent -= capture;
            Assert.Equal(new[] { "Impression:g" }, TestHost.Events.FindAll(e => e.StartsWith("Impression")));
            Assert.True(impression.adFormat.IsVideo());
        }
    }
}
