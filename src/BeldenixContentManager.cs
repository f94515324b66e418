/*
 * Runs all ad contents from one MonoBehaviour. Each frame it syncs the pool, then for every
 * content checks expiry and load timeout, starts a BeldenixAdRequest coroutine when the content
 * needs to load, may load and is under the active cap, and lets the content update. Contents
 * report back through the On methods here, which queue tracking URLs and raise placement and ad
 * content events. Visibility comes from the AdBreaks container manager, which Start subscribes to.
 * Awake must create the pool before the first Update uses it.
 */
using System;
using System.Collections.Generic;
using Beldenix.AdRetrieveAPI;
using Beldenix.Extensions;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Owns every ad content: creates them, starts their requests, updates them each frame, runs
    /// the ad content pool and raises the placement and ad content events (BeldenixSDK.ContentManager).
    /// </summary>
    internal class BeldenixContentManager : MonoBehaviour
    {
        /// <summary>
        /// Every live content in the order it was added: CreateContent adds and RemoveContent
        /// removes. The frame loops walk copies so they stay valid if the list changes during them.
        /// </summary>
        internal List<BeldenixAdContent> adContents = new List<BeldenixAdContent>();
        internal BeldenixAdContentPool pool;

        /// <summary>
        /// Set by SetVisibilityBackground around the visibility render; placements show it instead of their content.
        /// </summary>
        internal static Texture2D visibilityBackground;

        /// <summary>
        /// Raised through Notify by the On methods below.
        /// </summary>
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
            // Placement visibility is filtered through OnPlacementSeen. Content visibility goes to
            // handlers that also queue tracking URLs.
            views.PlacementVisibleEvent += placement => OnPlacementSeen(PlacementVisibleEvent, placement);
            views.PlacementViewableEvent += placement => OnPlacementSeen(PlacementViewableEvent, placement);
            views.AdContentVisibleEvent += OnContentVisible;
            views.AdContentViewableEvent += OnContentViewable;
        }

        private void Update()
        {
            // The pool is synced before any content is updated in the frame.
            pool.Sync();

            foreach (BeldenixAdContent content in adContents.ToArray())
            {
                content.UpdateExpiredStatus();
                // The timeout fires once per load because timedOut blocks a repeat, and unscaled
                // time keeps the check running when the time scale changes. For example, a load
                // started at 10 s with LoadTimeout at 5 fires on the first frame after 15 s.
                if (content.isLoading && !content.timedOut && Time.unscaledTime - content.loadStartTime > BeldenixAdContent.LoadTimeout)
                {
                    content.timedOut = true;
                    content.timeout();
                }
                // A request starts only when the content needs one, may load and is under the
                // active cap. OnStartLoad marks the content before the coroutine starts.
                if (content.NeedsLoad() && content.CanLoad() && !IsAtMaxActiveAdContents(content))
                {
                    content.OnStartLoad();
                    StartCoroutine(BeldenixAdRequest.Send(content));
                }
                // Every content updates each frame, whether or not a request started for it.
                content.Update();
            }
        }

        private void LateUpdate()
        {
            foreach (BeldenixAdContent content in adContents.ToArray())
            {
                content.LateUpdate();
            }
        }

        private void OnDestroy()
        {
            // Disposes every content and clears the static background, which would otherwise
            // outlive this manager.
            foreach (BeldenixAdContent content in adContents)
            {
                content.Dispose();
            }
            adContents.Clear();
            visibilityBackground = null;
        }

        /// <summary>
        /// MaxActiveAdContents caps the contents that are loaded or loading at once; 0 or less means no cap.
        /// </summary>
        private bool IsAtMaxActiveAdContents(BeldenixAdContent content)
        {
            if (BeldenixSDK.MaxActiveAdContents <= 0 || !content.IsAffectedByMaxActiveAdContents())
            {
                return false;
            }

            // Example: with MaxActiveAdContents at 2 and two other affected contents loaded or
            // loading, active is 2 and this content waits. The content itself is never counted.
            int active = 0;
            foreach (BeldenixAdContent other in adContents)
            {
                if (other != content && other.IsAffectedByMaxActiveAdContents() && (other.IsLoaded || other.isLoading))
                {
                    active++;
                }
            }
            return active >= BeldenixSDK.MaxActiveAdContents;
        }

        internal void RequestLoad(BeldenixAdContentAudio content)
        {
            content.RequestLoad();
        }

        internal void RemoveContent(BeldenixAdContent content)
        {
            // Disposed first, then dropped from both the list and the pool so neither keeps it.
            content.Dispose();
            adContents.Remove(content);
            pool.RemoveAdContent(content);
        }

        /// <summary>
        /// Creates the content that fits the format: audio, video or banner.
        /// </summary>
        internal BeldenixAdContent CreateContent(BeldenixPlacement placement, string placementId, string adFormatId, int adChannelNumber, bool isPoolAdContent)
        {
            BeldenixAdFormat format = BeldenixAdFormat.GetAdFormat(adFormatId);
            BeldenixAdContent content;
            if (format.IsAudio())
            {
                // Audio contents are never pool contents: false is passed whatever isPoolAdContent
                // says.
                content = new BeldenixAdContentAudio(placementId, adFormatId, adChannelNumber, false);
            }
            else if (format.IsVideo())
            {
                content = new BeldenixAdContentVideo(placementId, adFormatId, adChannelNumber, isPoolAdContent);
            }
            else
            {
                content = new BeldenixAdContentBanner(placementId, adFormatId, adChannelNumber, isPoolAdContent);
            }

            // Visibility stats are created before the content joins the list that Update walks.
            content.CreateVisibilityStats();
            adContents.Add(content);
            return content;
        }

        internal void OnAdRequest(BeldenixAdContent content)
        {
            AdRequestEvent.Notify(new BeldenixAdRequestData(content.adFormat));
        }

        internal void OnContentLoaded(BeldenixAdContent content)
        {
            AdContentLoadedEvent.Notify(content.Info());
            // A copy of the placements is walked, so changes to the list from placement handlers
            // do not break the loop.
            foreach (BeldenixPlacement placement in content.placements.ToArray())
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
            // placement.OnContentLoaded runs before the event, so handlers see the placement
            // already updated.
            placement.OnContentLoaded();
            PlacementLoadedEvent.Notify(placement);
        }

        /// <summary>
        /// noAd selects the NoAd events; otherwise the Failed events are raised, first for the
        /// content and then for each of its placements.
        /// </summary>
        internal void OnContentFailed(BeldenixAdContent content, bool noAd)
        {
            (noAd ? AdContentNoAdEvent : AdContentFailedEvent).Notify(content.Info());
            foreach (BeldenixPlacement placement in content.placements.ToArray())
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
            if (placement.currentContent != null && placement.currentContent.IsLoaded)
            {
                placementEvent.Notify(placement);
            }
        }

        private void OnContentVisible(BeldenixAdContent content)
        {
            // Unloaded contents are ignored; for loaded ones the tracking URLs are queued before
            // the event is raised.
            if (!content.IsLoaded)
            {
                return;
            }

            SendTracking(content.adResponse?.trackingVisibleUrls);
            AdContentVisibleEvent.Notify(content.Info());
        }

        private void OnContentViewable(BeldenixAdContent content)
        {
            if (!content.IsLoaded)
            {
                return;
            }

            SendTracking(content.adResponse?.trackingViewableUrls);
            AdContentViewableEvent.Notify(content.Info());
        }

        internal void OnPlacementClicked(BeldenixPlacement placement)
        {
            PlacementClickedEvent.Notify(placement);
        }

        private static void SendTracking(List<string> urls)
        {
            // A content without a response or without these URLs passes null, and nothing is sent.
            // Otherwise the list is copied before queueing.
            if (urls != null)
            {
                BeldenixSDK.HttpProvider.EnqueueUrls(urls.ToArray());
            }
        }

        /// <summary>
        /// The audio On methods only forward their arguments to the matching event.
        /// </summary>
        internal void OnLoadAudioAd(BeldenixAudioAdInfo info)
        {
            LoadAudioAdEvent.Notify(info);
        }

        internal void OnAudioAdReadyToPlay(BeldenixAudioAdInfo info)
        {
            AudioAdReadyToPlayEvent.Notify(info);
        }

        internal void OnCancelAudioAd(BeldenixAudioAdInfo info, BeldenixCancelAudioAdReason reason)
        {
            CancelAudioAdEvent.Notify(info, reason);
        }

        internal void OnPlayAudioAd(BeldenixAudioAdInfo info)
        {
            PlayAudioAdEvent.Notify(info);
        }

        internal void OnAudioAdIncompletePlaythrough(BeldenixAudioAdInfo info)
        {
            AudioAdIncompletePlaythroughEvent.Notify(info);
        }

        internal void OnFinishAudioAd(BeldenixAudioAdInfo info, bool completed)
        {
            FinishAudioAdEvent.Notify(info, completed);
        }

        /// <summary>
        /// Clicked: sends the clicked tracking URLs and raises the ad content event.
        /// </summary>
        internal void OnContentClicked(BeldenixAdContent content)
        {
            SendTracking(content.adResponse?.trackingClickedUrls);
            AdContentClickedEvent.Notify(content.Info());
        }

        internal void OnContentStart(BeldenixAdContent content)
        {
            // Playback milestones only queue tracking URLs; no event is raised for them.
            SendTracking(content.adResponse?.trackingStartUrls);
        }

        internal void OnContentFirstQuartile(BeldenixAdContent content)
        {
            SendTracking(content.adResponse?.trackingFirstQuartileUrls);
        }

        internal void OnContentMidpoint(BeldenixAdContent content)
        {
            SendTracking(content.adResponse?.trackingMidPointUrls);
        }

        internal void OnContentThirdQuartile(BeldenixAdContent content)
        {
            SendTracking(content.adResponse?.trackingThirdQuartileUrls);
        }

        internal void OnContentComplete(BeldenixAdContent content)
        {
            SendTracking(content.adResponse?.trackingCompleteUrls);
        }

        /// <summary>
        /// Sets (or with null clears) the background colour every placement shows during the
        /// visibility render; with apply set the placements take it at once.
        /// </summary>
        internal void SetVisibilityBackground(Texture2D background, bool apply)
        {
            visibilityBackground = background;
            if (apply)
            {
                // ShowTexture is called on each enabled placement so it switches to or from the
                // background at once.
                foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
                {
                    placement.ShowTexture();
                }
            }
        }
    }
}
