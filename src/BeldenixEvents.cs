/*
 * Re-publishes the SDK's ready, placement, ad content, audio ad, ad request and impression
 * notifications as public static events that game code can subscribe to without touching the SDK's
 * internal managers. The static constructor wires the forwarding as soon as the SDK is
 * initialized, or waits for the SDK ready signal if it is not. OnStop undoes that wiring and arms
 * it again for the next ready signal, so the bridge follows each start and stop cycle of the SDK.
 * Each private On handler passes its argument unchanged to the matching public event.
 */
using System;
using Beldenix.Extensions;
using JetBrains.Annotations;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Beldenix events API.
    /// </summary>
    [PublicAPI]
    public class BeldenixEvents
    {
        #region SDK public events

        /// <summary>
        /// Received events after initialization completes.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixReadyEventArgs> ReadyEvent;

        /// <summary>
        /// Called from elsewhere in the SDK, not from the forwarding set up in ConfigureEvents, so
        /// ReadyEvent fires only when that caller chooses. Because this is a static member, calling
        /// it first runs the static constructor if that has not run yet.
        /// </summary>
        internal static void OnReady(BeldenixReadyEventArgs args)
        {
            ActionExtensions.Notify(ReadyEvent, args);
        }

        /// <summary>
        /// Runs once, before the first access to any static member of this class, such as a
        /// subscription to one of the public events or a call to OnReady. Until then nothing is
        /// forwarded.
        /// </summary>
        static BeldenixEvents()
        {
            // If the SDK is already up, the managers can be reached now. Otherwise the wiring must
            // wait for the SDK ready signal, or ContentManager and HttpProvider would be reached
            // before initialization.
            if (BeldenixSDK.IsInitialized)
            {
                ConfigureEvents();
            }
            else
            {
                // Deferred path: ConfigureEvents will run when BeldenixSDK raises its ready
                // signal.
                BeldenixSDK.ReadyEvent += ConfigureEvents;
            }
        }

        /// <summary>
        /// Attaches one forwarding handler to each SDK source. This list and the removals in OnStop
        /// must match entry for entry. A source added here but not removed there keeps forwarding
        /// after a stop, and after a restart gets a second handler, so each notification would
        /// reach subscribers twice.
        /// </summary>
        private static void ConfigureEvents()
        {
            // Detaches itself first so a later ready signal cannot run it again while it is still
            // subscribed and attach every handler a second time. When the static constructor calls
            // it directly, this removal finds nothing to remove and has no effect.
            BeldenixSDK.ReadyEvent -= ConfigureEvents;
            
            // Listens for the SDK stop so all of these subscriptions can be released in OnStop.
            BeldenixSDK.StopEvent += OnStop;

            // Placement and ad content lifecycle, audio ad and ad request notifications all come
            // from ContentManager, which is read fresh from BeldenixSDK for each subscription.
            BeldenixSDK.ContentManager.PlacementLoadedEvent += OnPlacementLoaded;
            BeldenixSDK.ContentManager.PlacementClickedEvent += OnPlacementClicked;
            BeldenixSDK.ContentManager.PlacementViewableEvent += OnPlacementViewable;
            BeldenixSDK.ContentManager.PlacementVisibleEvent += OnPlacementVisible;
            BeldenixSDK.ContentManager.PlacementNoAdEvent += OnPlacementNoAd;
            BeldenixSDK.ContentManager.PlacementFailedEvent += OnPlacementFailed;
            BeldenixSDK.ContentManager.AdContentLoadedEvent += OnAdContentLoaded;
            BeldenixSDK.ContentManager.AdContentClickedEvent += OnAdContentClicked;
            BeldenixSDK.ContentManager.AdContentViewableEvent += OnAdContentViewable;
            BeldenixSDK.ContentManager.AdContentVisibleEvent += OnAdContentVisible;
            BeldenixSDK.ContentManager.AdContentNoAdEvent += OnAdContentNoAd;
            BeldenixSDK.ContentManager.AdContentFailedEvent += OnAdContentFailed;
            BeldenixSDK.ContentManager.LoadAudioAdEvent += OnLoadAudioAd;
            BeldenixSDK.ContentManager.CancelAudioAdEvent += OnCancelAudioAd;
            BeldenixSDK.ContentManager.AudioAdReadyToPlayEvent += OnAudioAdReadyToPlay;
            BeldenixSDK.ContentManager.PlayAudioAdEvent += OnPlayAudioAd;
            BeldenixSDK.ContentManager.AudioAdIncompletePlaythroughEvent += OnAudioAdIncompletePlaythrough;
            BeldenixSDK.ContentManager.FinishAudioAdEvent += OnFinishAudioAd;
            BeldenixSDK.ContentManager.AdRequestEvent += OnAdRequest;
            // Impressions come from HttpProvider, not ContentManager.
            BeldenixSDK.HttpProvider.ImpressionEvent += OnImpression;
        }

        /// <summary>
        /// Moves the bridge back to its waiting state. While the SDK is stopped nothing is
        /// forwarded, and the next ready signal runs ConfigureEvents again. Subscribers of the
        /// public events stay attached, because only the internal links are removed.
        /// </summary>
        private static void OnStop()
        {
            // Arms the re-wiring before anything else, so a restart after this stop attaches the
            // forwarding again.
            BeldenixSDK.ReadyEvent += ConfigureEvents;

            // Removes this handler so one stop is handled once. The next ConfigureEvents attaches
            // it again.
            BeldenixSDK.StopEvent -= OnStop;

            // These removals act on whatever ContentManager and HttpProvider return at this
            // moment. They only detach the handlers if those are the same objects that
            // ConfigureEvents subscribed to.
            BeldenixSDK.ContentManager.PlacementLoadedEvent -= OnPlacementLoaded;
            BeldenixSDK.ContentManager.PlacementClickedEvent -= OnPlacementClicked;
            BeldenixSDK.ContentManager.PlacementViewableEvent -= OnPlacementViewable;
            BeldenixSDK.ContentManager.PlacementVisibleEvent -= OnPlacementVisible;
            BeldenixSDK.ContentManager.PlacementNoAdEvent -= OnPlacementNoAd;
            BeldenixSDK.ContentManager.PlacementFailedEvent -= OnPlacementFailed;
            BeldenixSDK.ContentManager.AdContentLoadedEvent -= OnAdContentLoaded;
            BeldenixSDK.ContentManager.AdContentClickedEvent -= OnAdContentClicked;
            BeldenixSDK.ContentManager.AdContentViewableEvent -= OnAdContentViewable;
            BeldenixSDK.ContentManager.AdContentVisibleEvent -= OnAdContentVisible;
            BeldenixSDK.ContentManager.AdContentNoAdEvent -= OnAdContentNoAd;
            BeldenixSDK.ContentManager.AdContentFailedEvent -= OnAdContentFailed;
            BeldenixSDK.ContentManager.LoadAudioAdEvent -= OnLoadAudioAd;
            BeldenixSDK.ContentManager.CancelAudioAdEvent -= OnCancelAudioAd;
            BeldenixSDK.ContentManager.AudioAdReadyToPlayEvent -= OnAudioAdReadyToPlay;
            BeldenixSDK.ContentManager.PlayAudioAdEvent -= OnPlayAudioAd;
            BeldenixSDK.ContentManager.AudioAdIncompletePlaythroughEvent -= OnAudioAdIncompletePlaythrough;
            BeldenixSDK.ContentManager.FinishAudioAdEvent -= OnFinishAudioAd;
            BeldenixSDK.ContentManager.AdRequestEvent -= OnAdRequest;
            BeldenixSDK.HttpProvider.ImpressionEvent -= OnImpression;
        }

        /// <summary>
        /// The six placement handlers below do the same thing: each hands the BeldenixPlacement it
        /// receives to the public event of the same name, through ActionExtensions.Notify.
        /// </summary>
        private static void OnPlacementVisible(BeldenixPlacement placement)
        {
            ActionExtensions.Notify(PlacementVisibleEvent, placement);
        }

        private static void OnPlacementViewable(BeldenixPlacement placement)
        {
            ActionExtensions.Notify(PlacementViewableEvent, placement);
        }

        private static void OnPlacementLoaded(BeldenixPlacement placement)
        {
            ActionExtensions.Notify(PlacementLoadedEvent, placement);
        }

        private static void OnPlacementClicked(BeldenixPlacement placement)
        {
            ActionExtensions.Notify(PlacementClickedEvent, placement);
        }

        private static void OnPlacementNoAd(BeldenixPlacement placement)
        {
            ActionExtensions.Notify(PlacementNoAdEvent, placement);
        }

        private static void OnPlacementFailed(BeldenixPlacement placement)
        {
            ActionExtensions.Notify(PlacementFailedEvent, placement);
        }

        /// <summary>
        /// Placement viewable event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixPlacement> PlacementViewableEvent;

        /// <summary>
        /// Placement visible event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixPlacement> PlacementVisibleEvent;
        
        /// <summary>
        /// Placement has ad ready event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixPlacement> PlacementLoadedEvent;

        /// <summary>
        /// Placement clicked event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixPlacement> PlacementClickedEvent;

        /// <summary>
        /// Placement no ad error event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixPlacement> PlacementNoAdEvent;
        
        /// <summary>
        /// Placement load error event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixPlacement> PlacementFailedEvent;

        /// <summary>
        /// Same pattern for ad content. The BeldenixAdContentInfo from ContentManager is passed
        /// through unchanged to the matching AdContent event.
        /// </summary>
        private static void OnAdContentViewable(BeldenixAdContentInfo adContentInfo)
        {
            ActionExtensions.Notify(AdContentViewableEvent, adContentInfo);
        }

        private static void OnAdContentVisible(BeldenixAdContentInfo adContent)
        {
            ActionExtensions.Notify(AdContentVisibleEvent, adContent);
        }

        private static void OnAdContentLoaded(BeldenixAdContentInfo adContentInfo)
        {
            ActionExtensions.Notify(AdContentLoadedEvent, adContentInfo);
        }

        private static void OnAdContentClicked(BeldenixAdContentInfo adContent)
        {
            ActionExtensions.Notify(AdContentClickedEvent, adContent);
        }

        private static void OnAdContentNoAd(BeldenixAdContentInfo adContent)
        {
            ActionExtensions.Notify(AdContentNoAdEvent, adContent);
        }

        private static void OnAdContentFailed(BeldenixAdContentInfo adContent)
        {
            ActionExtensions.Notify(AdContentFailedEvent, adContent);
        }

        /// <summary>
        /// The single-argument audio ad handlers use Notify like the others. The two handlers that
        /// carry a second value are raised directly instead.
        /// </summary>
        private static void OnLoadAudioAd(BeldenixAudioAdInfo audioAdInfo)
        {
            ActionExtensions.Notify(LoadAudioAdEvent, audioAdInfo);
        }

        /// <summary>
        /// Carries the cancel reason next to the ad info, so subscribers can tell why the audio ad
        /// was dropped.
        /// </summary>
        private static void OnCancelAudioAd(BeldenixAudioAdInfo audioAdInfo, BeldenixCancelAudioAdReason reason)
        {
            // The null-conditional invoke does nothing when no one has subscribed. Any exception
            // thrown by a subscriber propagates back into the ContentManager call that raised the
            // cancel.
            CancelAudioAdEvent?.Invoke(audioAdInfo, reason);
        }

        private static void OnAudioAdReadyToPlay(BeldenixAudioAdInfo audioAdInfo)
        {
            ActionExtensions.Notify(AudioAdReadyToPlayEvent, audioAdInfo);
        }

        private static void OnPlayAudioAd(BeldenixAudioAdInfo audioAdInfo)
        {
            ActionExtensions.Notify(PlayAudioAdEvent, audioAdInfo);
        }

        private static void OnAudioAdIncompletePlaythrough(BeldenixAudioAdInfo audioAdInfo)
        {
            ActionExtensions.Notify(AudioAdIncompletePlaythroughEvent, audioAdInfo);
        }

        /// <summary>
        /// Completed is passed as ContentManager supplies it. Subscribers must read it to tell a
        /// full playthrough from a partial one, because this handler does no filtering.
        /// </summary>
        private static void OnFinishAudioAd(BeldenixAudioAdInfo audioAdInfo, bool completed)
        {
            FinishAudioAdEvent?.Invoke(audioAdInfo, completed);
        }

        /// <summary>
        /// Forwards the request data that ContentManager reports when an ad request is made.
        /// </summary>
        private static void OnAdRequest(BeldenixAdRequestData adRequestData)
        {
            ActionExtensions.Notify(AdRequestEvent, adRequestData);
        }

        /// <summary>
        /// The only forwarded notification that HttpProvider raises. Its data goes out through
        /// ImpressionEvent.
        /// </summary>
        private static void OnImpression(BeldenixImpressionData impressionData)
        {
            ActionExtensions.Notify(ImpressionEvent, impressionData);
        }

        /// <summary>
        /// Ad content viewable event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAdContentInfo> AdContentViewableEvent;
        
        /// <summary>
        /// Ad content visible event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAdContentInfo> AdContentVisibleEvent;

        /// <summary>
        /// Ad content has new content ready event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAdContentInfo> AdContentLoadedEvent;

        /// <summary>
        /// Ad content have been clicked event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAdContentInfo> AdContentClickedEvent;

        /// <summary>
        /// Ad content no ad error event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAdContentInfo> AdContentNoAdEvent;

        /// <summary>
        /// Ad content load error event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAdContentInfo> AdContentFailedEvent;

        /// <summary>
        /// Audio ad finished loading event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAudioAdInfo> LoadAudioAdEvent;

        /// <summary>
        /// Audio ad canceled event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAudioAdInfo, BeldenixCancelAudioAdReason> CancelAudioAdEvent;

        /// <summary>
        /// Audio ad ready to play event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAudioAdInfo> AudioAdReadyToPlayEvent;

        /// <summary>
        /// Audio ad played event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAudioAdInfo> PlayAudioAdEvent;

        /// <summary>
        /// Audio ad played but not at 100% event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAudioAdInfo> AudioAdIncompletePlaythroughEvent;

        /// <summary>
        /// Audio ad finished event.
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAudioAdInfo, bool> FinishAudioAdEvent;

        /// <summary>
        /// Received events when new analytics data received from ConfigSync
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixImpressionData> ImpressionEvent;

        /// <summary>
        /// Received events when new ad request data is sent
        /// </summary>
        [SkipRename]
        public static event Action<BeldenixAdRequestData> AdRequestEvent;

        #endregion
    }
}
