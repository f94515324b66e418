using System;
using Beldenix.Core.Native;
using UnityEngine;
using UnityEngine.UI;


namespace Beldenix
{
    public sealed class T3c8711f_5 : T3c8711f_3
    {
        private BeldenixBannerAd F105;

        internal T3c8711f_5(string placementId, string adFormatId, int adChannelNumber, bool isPoolAdContent) : base(placementId, adFormatId, adChannelNumber, isPoolAdContent)
        {
        }

        internal override void LoadContent()
        {
            base.LoadContent();

            // Handlers are attached once per banner instance. M92 detaches them.
            if (F105 == null)
            {
                F105 = new BeldenixBannerAd();

                F105.BannerLoadedEvent += M88;
                F105.BannerErrorEvent += M89;
                F105.BannerHtmlClickVisited += M91;
                F105.BannerBecameInvalidEvent += M90;
            }

            F105.adData = F58.skAdNetwork;

            // mediaType is compared with lower-cased enum names. HTML prefers inline content to a
            // URL, and any other type fails at once.
            if (F58.mediaType == CreativeType.IMAGE.ToString().ToLower())
            {
                F105.LoadFromUrl(F58.assetUrl, CreativeType.IMAGE, F58.width, F58.height);
            }
            else if (F58.mediaType == CreativeType.HTML.ToString().ToLower())
            {
                if (!string.IsNullOrEmpty(F58.assetContent))
                {
                    F105.LoadFromHtml(F58.assetContent, CreativeType.HTML, F58.width, F58.height);
                }
                else
                {
                    F105.LoadFromUrl(F58.assetUrl, CreativeType.HTML, F58.width, F58.height);
                }
            }
            else
            {
                SetContentFailed();
            }
        }

        internal override void Update()
        {
            if (F65)
            {
                return;
            }

            base.Update();

            if (F105 != null && F105.webview != null && M40() && F105.IsHtml())
            {
                bool forceUpdate = M41();
                // The banner redraws until isUpdated is set, and again whenever M41 forces it.
                if (!F105.isUpdated || forceUpdate)
                {
                    F105.UpdateWebview(forceUpdate);
                }
            }
        }

        private void M88()
        {
            if (F65)
            {
                return;
            }

            if (F105 != null)
            {
                // When F64 is false the loaded banner is released instead of shown.
                if (F64 == false)
                {
                    M92();
                }
                else if (F105.CurrentTexture != null)
                {
                    M50(F105.CurrentTexture);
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

        private void M89()
        {
            if (F65)
            {
                return;
            }

            SetContentFailed();
        }

        private void M90()
        {
            if (F65)
            {
                return;
            }

            SetContentBecameInvalid();
        }

        internal override void Interact(BeldenixPlacement placement, Vector2 hitPoint)
        {
            if (F65 || P5 == false)
            {
                return;
            }

            base.Interact(placement, hitPoint);

            if (F58 != null)
            {
                // Image clicks open clickUrl. HTML clicks pass the hit point to the web view.
                switch (F58.mediaType)
                {
                    case "image":
                        if (!string.IsNullOrEmpty(F58.clickUrl))
                        {
                            OpenUrl.Open(F58.clickUrl, F58.skAdNetwork?.Packed);
                        }
                        break;
                    case "html":
                        if (F105 != null && F105.webview != null)
                        {
                            F105.webview.Click(hitPoint);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        internal override bool CanFireTrackingClickedUrlsOnClick()
        {
            if (F65)
            {
                return false;
            }

            // Click URLs are not tracked here for HTML content. Clicks in the web view are
            // reported through M91.
            if (F58 != null && F58.mediaType == "html")
            {
                return false;
            }

            return true;
        }

        internal void M91()
        {
            if (F65)
            {
                return;
            }

            BeldenixSDK.P26.M133(this);
        }

        private void M92()
        {
            if (F105 != null)
            {
                F105.BannerLoadedEvent -= M88;
                F105.BannerErrorEvent -= M89;
                F105.BannerHtmlClickVisited -= M91;
                F105.BannerBecameInvalidEvent -= M90;
                F105.Clear();

                F105 = null;
            }
        }

        internal override void OnViewable()
        {
            if (F65)
            {
                return;
            }

            base.OnViewable();

            if (F105 != null)
            {
                F105.SetViewable();
            }
        }

        internal override void LateUpdate()
        {
            if (F65)
            {
                return;
            }

            base.LateUpdate();
        }

        internal override void Unload()
        {
            base.Unload();
            M92();
        }

        internal override void Dispose()
        {
            this.Unload();
            base.Dispose();
        }
    }
}
