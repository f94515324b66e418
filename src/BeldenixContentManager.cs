using System;
using System.Collections.Generic;
using Beldenix.AdRetrieveAPI;
using Beldenix.Extensions;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Owns every ad content: creates them, starts their requests, updates them each frame, runs
    /// the ad content pool and raises the placement and ad content events (BeldenixSDK.P26 and
    /// BeldenixSDK.Placements).
    /// </summary>
    internal class BeldenixContentManager : MonoBehaviour
    {
        internal List<T3c8711f_3> F108 = new List<T3c8711f_3>();
        internal BeldenixAdContentPool pool;

        /// <summary>
        /// Set by M139 around the visibility render; placements show it instead of their content.
        /// </summary>
        internal static Texture2D visibilityBackground;

        internal event Action<BeldenixPlacement> PlacementLoadedEvent;
        internal event Action<BeldenixPlacement> PlacementClickedEvent;
        internal event Action<BeldenixPlacement> PlacementViewableEvent;
        internal event Action<BeldenixPlacement> PlacementVisibleEvent;
        internal event Action<BeldenixPlacement> PlacementNoAdEvent;
        internal event Action<BeldenixPlacement> PlacementFailedEvent;
        internal event Action<BeldenixAdContentInfo> AdContentLoadedEvent;
        internal event Action<BeldenixAdContentInfo> AdContentClickedEvent;
        internal event Action<BeldenixAdContentInfo> AdContentViewableEvent;
        internal event Action<BeldenixAdContentInfo> AdContentVisibleEvent;
        internal event Action<BeldenixAdContentInfo> AdContentNoAdEvent;
        internal event Action<BeldenixAdContentInfo> AdContentFailedEvent;
        internal event Action<BeldenixAudioAdInfo> LoadAudioAdEvent;
        internal event Action<BeldenixAudioAdInfo, BeldenixCancelAudioAdReason> CancelAudioAdEvent;
        internal event Action<BeldenixAudioAdInfo> AudioAdReadyToPlayEvent;
        internal event Action<BeldenixAudioAdInfo> PlayAudioAdEvent;
        internal event Action<BeldenixAudioAdInfo> AudioAdIncompletePlaythroughEvent;
        internal event Action<BeldenixAudioAdInfo, bool> FinishAudioAdEvent;
        internal event Action<BeldenixAdRequestData> AdRequestEvent;

        private void Awake()
        {
            pool = new BeldenixAdContentPool();
        }

        private void Start()
        {
            ContainerManager views = BeldenixSDK.AdBreaks;
            views.PlacementVisibleEvent += placement => OnPlacementSeen(PlacementVisibleEvent, placement);
            views.PlacementViewableEvent += placement => OnPlacementSeen(PlacementViewableEvent, placement);
            views.AdContentVisibleEvent += OnContentVisible;
            views.AdContentViewableEvent += OnContentViewable;
        }

        private void Update()
        {
            pool.Sync();

            foreach (T3c8711f_3 content in F108.ToArray())
            {
                content.UpdateExpiredStatus();
                if (content.F68 && !content.F66 && Time.unscaledTime - content.loadStartTime > T3c8711f_3.LoadTimeout)
                {
                    content.F66 = true;
                    content.timeout();
                }
                if (content.NeedsLoad() && content.CanLoad() && !IsAtMaxActiveAdContents(content))
                {
                    content.OnStartLoad();
                    StartCoroutine(BeldenixAdRequest.Send(content));
                }
                content.Update();
            }
        }

        private void LateUpdate()
        {
            foreach (T3c8711f_3 content in F108.ToArray())
            {
                content.LateUpdate();
            }
        }

        private void OnDestroy()
        {
            foreach (T3c8711f_3 content in F108)
            {
                content.Dispose();
            }
            F108.Clear();
            visibilityBackground = null;
        }

        /// <summary>
        /// P34 caps the contents that are loaded or loading at once; 0 or less means no cap.
        /// </summary>
        private bool IsAtMaxActiveAdContents(T3c8711f_3 content)
        {
            if (BeldenixSDK.P34 <= 0 || !content.IsAffectedByMaxActiveAdContents())
            {
                return false;
            }

            int active = 0;
            foreach (T3c8711f_3 other in F108)
            {
                if (other != content && other.IsAffectedByMaxActiveAdContents() && (other.P5 || other.F68))
                {
                    active++;
                }
            }
            return active >= BeldenixSDK.P34;
        }

        internal void M98(T3c8711f_4 content)
        {
            content.RequestLoad();
        }

        internal void M109(T3c8711f_3 content)
        {
            content.Dispose();
            F108.Remove(content);
            pool.RemoveAdContent(content);
        }

        /// <summary>
        /// Creates the content that fits the format: audio, video or banner.
        /// </summary>
        internal T3c8711f_3 M110(BeldenixPlacement placement, string placementId, string adFormatId, int adChannelNumber, bool isPoolAdContent)
        {
            BeldenixAdFormat format = BeldenixAdFormat.GetAdFormat(adFormatId);
            T3c8711f_3 content;
            if (format.IsAudio())
            {
                content = new T3c8711f_4(placementId, adFormatId, adChannelNumber, false);
            }
            else if (format.IsVideo())
            {
                content = new BeldenixAdContentVideo(placementId, adFormatId, adChannelNumber, isPoolAdContent);
            }
            else
            {
                content = new T3c8711f_5(placementId, adFormatId, adChannelNumber, isPoolAdContent);
            }

            content.CreateVisibilityStats();
            F108.Add(content);
            return content;
        }

        internal void OnAdRequest(T3c8711f_3 content)
        {
            AdRequestEvent.Notify(new BeldenixAdRequestData(content.F46));
        }

        internal void OnContentLoaded(T3c8711f_3 content)
        {
            AdContentLoadedEvent.Notify(content.Info());
            foreach (BeldenixPlacement placement in content.F50.ToArray())
            {
                OnPlacementLoaded(placement);
            }
        }

        /// <summary>
        /// A placement shows a loaded content: when it loads, or when the placement takes it
        /// already loaded.
        /// </summary>
        internal void OnPlacementLoaded(BeldenixPlacement placement)
        {
            placement.OnContentLoaded();
            PlacementLoadedEvent.Notify(placement);
        }

        internal void OnContentFailed(T3c8711f_3 content, bool noAd)
        {
            (noAd ? AdContentNoAdEvent : AdContentFailedEvent).Notify(content.Info());
            foreach (BeldenixPlacement placement in content.F50.ToArray())
            {
                (noAd ? PlacementNoAdEvent : PlacementFailedEvent).Notify(placement);
            }
        }

        /// <summary>
        /// Placements are measured before their ad loads; only one that shows a loaded ad is
        /// reported.
        /// </summary>
        private static void OnPlacementSeen(Action<BeldenixPlacement> placementEvent, BeldenixPlacement placement)
        {
            if (placement.F280 != null && placement.F280.P5)
            {
                placementEvent.Notify(placement);
            }
        }

        private void OnContentVisible(T3c8711f_3 content)
        {
            if (!content.P5)
            {
                return;
            }

            SendTracking(content.F58?.trackingVisibleUrls);
            AdContentVisibleEvent.Notify(content.Info());
        }

        private void OnContentViewable(T3c8711f_3 content)
        {
            if (!content.P5)
            {
                return;
            }

            SendTracking(content.F58?.trackingViewableUrls);
            AdContentViewableEvent.Notify(content.Info());
        }

        internal void OnPlacementClicked(BeldenixPlacement placement)
        {
            PlacementClickedEvent.Notify(placement);
        }

        private static void SendTracking(List<string> urls)
        {
            if (urls != null)
            {
                BeldenixSDK.HttpProvider.EnqueueUrls(urls.ToArray());
            }
        }

        internal void M124(BeldenixAudioAdInfo info)
        {
            LoadAudioAdEvent.Notify(info);
        }

        internal void M125(BeldenixAudioAdInfo info)
        {
            AudioAdReadyToPlayEvent.Notify(info);
        }

        internal void M126(BeldenixAudioAdInfo info, BeldenixCancelAudioAdReason reason)
        {
            CancelAudioAdEvent.Notify(info, reason);
        }

        internal void M127(BeldenixAudioAdInfo info)
        {
            PlayAudioAdEvent.Notify(info);
        }

        internal void M128(BeldenixAudioAdInfo info)
        {
            AudioAdIncompletePlaythroughEvent.Notify(info);
        }

        internal void M129(BeldenixAudioAdInfo info, bool completed)
        {
            FinishAudioAdEvent.Notify(info, completed);
        }

        /// <summary>
        /// Clicked: sends the clicked tracking URLs and raises the ad content event.
        /// </summary>
        internal void M133(T3c8711f_3 content)
        {
            SendTracking(content.F58?.trackingClickedUrls);
            AdContentClickedEvent.Notify(content.Info());
        }

        internal void M134(T3c8711f_3 content)
        {
            SendTracking(content.F58?.trackingStartUrls);
        }

        internal void M135(T3c8711f_3 content)
        {
            SendTracking(content.F58?.trackingFirstQuartileUrls);
        }

        internal void M136(T3c8711f_3 content)
        {
            SendTracking(content.F58?.trackingMidPointUrls);
        }

        internal void M137(T3c8711f_3 content)
        {
            SendTracking(content.F58?.trackingThirdQuartileUrls);
        }

        internal void M138(T3c8711f_3 content)
        {
            SendTracking(content.F58?.trackingCompleteUrls);
        }

        /// <summary>
        /// Sets (or with null clears) the background colour every placement shows during the
        /// visibility render; with apply set the placements take it at once.
        /// </summary>
        internal void M139(Texture2D background, bool apply)
        {
            visibilityBackground = background;
            if (apply)
            {
                foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
                {
                    placement.ShowTexture();
                }
            }
        }
    }
}
