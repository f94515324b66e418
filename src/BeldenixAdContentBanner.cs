/*
 * Shows image and HTML ads. LoadContent reads the server's response, creates a BeldenixBannerAd on
 * first use and loads it from a URL or inline HTML; the banner's events then mark the content
 * loaded, failed or invalid. Taps open the click URL for images or go to the web view for HTML,
 * and HTML clicks come back through OnBannerClickVisited. Every callback checks disposed first,
 * and Unload releases the banner and its handlers so the next load starts with a new one.
 */
using System;
using Beldenix.Core.Native;
using UnityEngine;
using UnityEngine.UI;


namespace Beldenix
{
    public sealed class BeldenixAdContentBanner : BeldenixAdContent
    {
        /// <summary>
        /// Null before the first load and after ReleaseBanner; while set, it carries this content's
        /// four handlers.
        /// </summary>
        private BeldenixBannerAd banner;

        internal BeldenixAdContentBanner(string placementId, string adFormatId, int adChannelNumber, bool isPoolAdContent) : base(placementId, adFormatId, adChannelNumber, isPoolAdContent)
        {
        }

        internal override void LoadContent()
        {
            base.LoadContent();

            // Handlers are attached once per banner instance. ReleaseBanner detaches them.
            if (banner == null)
            {
                banner = new BeldenixBannerAd();

                banner.BannerLoadedEvent += OnBannerLoaded;
                banner.BannerErrorEvent += OnBannerError;
                banner.BannerHtmlClickVisited += OnBannerClickVisited;
                banner.BannerBecameInvalidEvent += OnBannerBecameInvalid;
            }

            // Set on every load, so a reused banner takes the skAdNetwork data of the current
            // response.
            banner.skAdNetwork = adResponse.skAdNetwork;

            // mediaType is compared with lower-cased enum names. HTML prefers inline content to a
            // URL, and any other type fails at once.
            if (adResponse.mediaType == CreativeType.IMAGE.ToString().ToLower())
            {
                banner.LoadFromUrl(adResponse.assetUrl, CreativeType.IMAGE, adResponse.width, adResponse.height);
            }
            else if (adResponse.mediaType == CreativeType.HTML.ToString().ToLower())
            {
                if (!string.IsNullOrEmpty(adResponse.assetContent))
                {
                    banner.LoadFromHtml(adResponse.assetContent, CreativeType.HTML, adResponse.width, adResponse.height);
                }
                else
                {
                    banner.LoadFromUrl(adResponse.assetUrl, CreativeType.HTML, adResponse.width, adResponse.height);
                }
            }
            else
            {
                SetContentFailed();
            }
        }

        internal override void Update()
        {
            if (disposed)
            {
                return;
            }

            base.Update();

            if (banner != null && banner.webview != null && IsShown() && banner.IsHtml())
            {
                // Read once per frame while a shown HTML banner has a web view, and passed on so
                // UpdateWebview knows whether the redraw was forced.
                bool forceUpdate = ConsumeForceRedraw();
                // The banner redraws until isUpdated is set, and again whenever ConsumeForceRedraw forces it.
                if (!banner.isUpdated || forceUpdate)
                {
                    banner.UpdateWebview(forceUpdate);
                }
            }
        }

        private void OnBannerLoaded()
        {
            if (disposed)
            {
                return;
            }

            if (banner != null)
            {
                // When enabled is false the loaded banner is released instead of shown.
                if (enabled == false)
                {
                    ReleaseBanner();
                }
                else if (banner.CurrentTexture != null)
                {
                    // The texture is set before the content is marked loaded, so whatever reacts
                    // to the load finds it in place.
                    SetShownTexture(banner.CurrentTexture);
                    SetContentLoaded(true);
                }
                else
                {
                    BeldenixDebug.LogError("Banner loaded but no available texture!");
                    SetContentFailed();
                }
            }
            else
            {
                BeldenixDebug.LogError("Banner loaded called but banner is null!");
                SetContentFailed();
            }
        }

        private void OnBannerError()
        {
            if (disposed)
            {
                return;
            }

            SetContentFailed();
        }

        private void OnBannerBecameInvalid()
        {
            if (disposed)
            {
                return;
            }

            SetContentBecameInvalid();
        }

        internal override void Interact(BeldenixPlacement placement, Vector2 hitPoint)
        {
            // Does nothing until the content is loaded; base.Interact then runs first for every
            // media type.
            if (disposed || IsLoaded == false)
            {
                return;
            }

            base.Interact(placement, hitPoint);

            if (adResponse != null)
            {
                // Image clicks open clickUrl. HTML clicks pass the hit point to the web view.
                switch (adResponse.mediaType)
                {
                    // These literals equal the lower-cased CreativeType names that LoadContent
                    // compares against.
                    case "image":
                        if (!string.IsNullOrEmpty(adResponse.clickUrl))
                        {
                            // skAdNetwork?.Packed passes null when the response has none.
                            OpenUrl.Open(adResponse.clickUrl, adResponse.skAdNetwork?.Packed);
                        }
                        break;
                    case "html":
                        if (banner != null && banner.webview != null)
                        {
                            banner.webview.Click(hitPoint);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        internal override bool CanFireTrackingClickedUrlsOnClick()
        {
            if (disposed)
            {
                return false;
            }

            // Click URLs are not tracked here for HTML content. Clicks in the web view are
            // reported through OnBannerClickVisited.
            if (adResponse != null && adResponse.mediaType == "html")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called by the banner's BannerHtmlClickVisited event. ContentManager.OnContentClicked
        /// then queues the clicked tracking URLs and raises the ad content clicked event.
        /// </summary>
        internal void OnBannerClickVisited()
        {
            if (disposed)
            {
                return;
            }

            BeldenixSDK.ContentManager.OnContentClicked(this);
        }

        private void ReleaseBanner()
        {
            if (banner != null)
            {
                // Handlers are detached before Clear, so the cleared banner's events no longer
                // reach this content. The field is then nulled so the next LoadContent subscribes
                // a new banner.
                banner.BannerLoadedEvent -= OnBannerLoaded;
                banner.BannerErrorEvent -= OnBannerError;
                banner.BannerHtmlClickVisited -= OnBannerClickVisited;
                banner.BannerBecameInvalidEvent -= OnBannerBecameInvalid;
                banner.Clear();

                banner = null;
            }
        }

        internal override void OnViewable()
        {
            if (disposed)
            {
                return;
            }

            base.OnViewable();

            if (banner != null)
            {
                banner.SetViewable();
            }
        }

        internal override void LateUpdate()
        {
            if (disposed)
            {
                return;
            }

            base.LateUpdate();
        }

        internal override void Unload()
        {
            base.Unload();
            // The banner is released after the base unload; this also runs when Dispose calls
            // Unload.
            ReleaseBanner();
        }

        internal override void Dispose()
        {
            // Dispose unloads first so the banner is released before the base disposal.
            this.Unload();
            base.Dispose();
        }
    }
}
