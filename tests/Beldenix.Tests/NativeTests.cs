/*
 * Runs the native wrappers and the web view off mobile. There each request returns a fixed
 * fallback answer at once, and the web view is a desktop one that the main-thread dispatcher
 * drives.
 */
using Beldenix.Core.Native;
using UnityEngine;
using Xunit;

namespace Beldenix.Tests
{
    public class NativeTests
    {
        [Fact]
        public void OnThisMachineTheWrappersTakeTheirNonMobileBranch()
        {
            TestHost.NewScene();
            bool called = false;
            // Both requests return false and never call their callbacks, which the unchanged
            // called flag shows.
            Assert.False(RetrieveAdvertisingId.requestAdvertisingId(false, (id, tracking, error) => called = true));
            Assert.False(RetrieveUserAgent.requestUserAgent((agent, error) => called = true));
            Assert.False(called);
            Assert.Equal(string.Empty, GetConsentString.requestConsentString());
            Assert.Equal(string.Empty, NativeString.requestString());
            Assert.Empty(NativeStringList.requestStrings());
            Assert.Equal(0.75f, GetVolume.requestVolume());
            bool? available = null;
            // available is set by the time requestWebviewAvailability returns, so the callback
            // runs synchronously.
            WebView.requestWebviewAvailability(result => available = result);
            Assert.False(available);
            OpenUrl.Open("http://127.0.0.1/landing", "ignored");
            // Only the URL is recorded, and the second argument has no visible effect here.
            Assert.Equal(new[] { "http://127.0.0.1/landing" }, TestHost.OpenedUrls);
            Assert.IsType<FallbackWebView>(WebViewFactory.Create(320, 50));
        }

        [Fact]
        public void TheDesktopWebViewLoadsHtmlOnALaterFrameAndAFailedUrlReportsAnError()
        {
            TestHost.NewScene();
            IAdWebView view = WebViewFactory.Create(320, 50);
            int loaded = 0, errors = 0;
            view.PageLoadedEvent += () => loaded++;
            view.PageErrorEvent += () => errors++;
            view.LoadHtml("<p>ad</p>");
            // Loading completes only when the dispatcher runs a frame, never inside LoadHtml
            // itself.
            Assert.Equal(0, loaded);
            BeldenixMainThreadDispatcher.SingleFrameUpdate();
            Assert.Equal(1, loaded);
            // The texture width follows the 320 requested from the factory.
            Assert.Equal(320, view.Texture.width);

            view.LoadUrl(TestHost.Server.BaseUrl + "/assets/missing.html");
            // The missing page fails asynchronously, so dispatcher frames are pumped for up to 5
            // seconds until exactly one error arrives.
            Assert.True(EngineHost.RunUntil(() => { BeldenixMainThreadDispatcher.SingleFrameUpdate(); return errors == 1; }, 5f));
        }
    }
}
