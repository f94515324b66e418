using UnityEngine;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// The web view part of the iOS and macOS plugins' interfaces, used by their web views.
    /// </summary>
    public interface INativeWebViewInterface
    {
        /// <summary>
        /// Creates a web view of the given size and returns its id. Its page events arrive through
        /// the message callback as ("WebView", id, event), the event being "loaded", "error",
        /// "clickVisited" or "destroyed".
        /// </summary>
        int WebView_create(int width, int height);

        void WebView_loadUrl(int webViewId, string url);

        void WebView_loadHtml(int webViewId, string html);

        void WebView_setUserAgent(int webViewId, string userAgent);

        void WebView_setSkAdNetworkData(int webViewId, string skAdNetworkData);

        void WebView_setViewable(int webViewId, bool viewable);

        /// <summary>
        /// The point is the one the placement's tap gives to IAdWebView.Click.
        /// </summary>
        void WebView_click(int webViewId, float x, float y);

        /// <summary>
        /// Draws the current page into the web view's texture.
        /// </summary>
        void WebView_update(int webViewId, Texture2D texture);

        void WebView_destroy(int webViewId);
    }
}
