/*
 * Runs audio ad slots: each slot plays a VAST audio clip with a companion banner shown on its
 * placements. RequestAudioAd picks one slot by companion shape, queues a pending request with an
 * optional callback and claims the static activeAudioContent. CanLoad lets the load start only for
 * that slot, at sufficient volume and with no audio playing, and drops requests blocked too long.
 * Once the server answers, LoadContent and LoadMedia promote the pending request to active and
 * start the LoadVast coroutine, which follows wrappers and then loads banner and clip side by
 * side. Update plays the ready clip, fires quartile tracking and watches volume, and StopPlayback
 * reports the outcome, settles the callback and runs any deferred reload.
 */
using System;
using System.Net;
using Beldenix.Core.Native;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;


namespace Beldenix
{
    public sealed partial class BeldenixAdContentAudio : BeldenixAdContent
    {
        /// <summary>
        /// At most one slot holds this at a time. RequestAudioAd, OnStartLoad and StopPlayback set
        /// it, and Unload clears it only when this slot is the holder.
        /// </summary>
        private static BeldenixAdContentAudio activeAudioContent;
        /// <summary>
        /// VAST document of the current load after wrappers are resolved. It supplies the media
        /// URL, the companion creative and every tracking and impression URL, and stays null until
        /// LoadVast finishes parsing.
        /// </summary>
        private BeldenixVast vastData;
        /// <summary>
        /// Most wrapper documents followed per load. wrapperCount is reset in LoadContent and
        /// incremented in LoadVast, so with 5 the sixth nested wrapper is not fetched and goes on
        /// to the media URL check instead.
        /// </summary>
        private int wrapperLimit = 5;
        private int wrapperCount;
        /// <summary>
        /// Runs from 0 to 4 through start, firstQuartile, midpoint and thirdQuartile, and is reset
        /// to 0 when a final VAST document is accepted.
        /// </summary>
        private int trackingStep;
        /// <summary>
        /// Set when a server answer arrives while audio is playing, and consumed at the end of
        /// StopPlayback.
        /// </summary>
        private bool pendingReload;
        /// <summary>
        /// Both flags are raised together in LoadVast and cleared by the banner and audio handlers.
        /// Whichever handler runs last, seeing the other flag clear, marks the content loaded.
        /// </summary>
        private bool isLoadingCompanion;
        private bool isLoadingAudio;
        private BeldenixBannerAd companionBanner;
        private BeldenixAudioAd audioAd;
        /// <summary>
        /// Starts at -1 and is stamped by each RequestAudioAd that queues a load.
        /// </summary>
        internal float pendingRequestTime = -1f;
        internal bool hasPendingRequest;
        /// <summary>
        /// Set by RequestAudioAd with autoPlay. Update clears it on the first frame it acts on it,
        /// whether the clip plays or is cancelled.
        /// </summary>
        internal bool playWhenReady;
        /// <summary>
        /// The pending pair belongs to the request waiting to load and the active pair to the
        /// request whose audio is loading or playing. LoadMedia moves pending into active.
        /// </summary>
        internal bool pendingIsVoluntary;
        internal Action<bool> pendingCallback;
        internal bool activeIsVoluntary;
        internal Action<bool> activeCallback;
        /// <summary>
        /// Lowest volume seen since Play. A mute counts as 0, and a value below MinVolume withholds
        /// progress events, completion and the success callback.
        /// </summary>
        internal float lowestVolume;
        /// <summary>
        /// Length in seconds of the loaded clip. Update divides by it, and StopPlayback copies it
        /// into playbackTime so the complete event reports the full length.
        /// </summary>
        private float clipLength;
        private float playbackTime;
        private bool muted;
        /// <summary>
        /// cancelReported and incompleteReported each limit one report to once per load.
        /// OnStartLoad clears both.
        /// </summary>
        private bool cancelReported;
        private bool cancelledForLowVolume;
        private bool incompleteReported;
        /// <summary>
        /// Decides the skip ratio Update sends to audio placements: 0.25 for a skippable slot
        /// serving a non-voluntary request, -1 otherwise.
        /// </summary>
        internal bool skippable;
        internal bool playbackStarted;
        internal bool creativeViewFired;
        /// <summary>
        /// Reset to Unknown in OnStartLoad. Failure paths record a reason here, and
        /// SetContentFailed reports it with OnCancelAudioAd.
        /// </summary>
        private BeldenixCancelAudioAdReason cancelReason;
        /// <summary>
        /// Static and writable, so one value applies to every slot: the volume needed to load, to
        /// start playback and to count a play as complete.
        /// </summary>
        internal static float MinVolume = 0.3f;
        /// <summary>
        /// Seconds a pending request may stay blocked in CanLoad before it is dropped and reported
        /// as cancelled.
        /// </summary>
        private static float PendingRequestTimeout = 2.5f;

        /// <summary>
        /// Audio slots are never pooled, since false is passed to the base. A loaded clip without a
        /// refreshInterval in its response expires after 300 s, and only while it is not playing.
        /// </summary>
        internal BeldenixAdContentAudio(string placementId, string adFormatId, int adChannelNumber, bool audioSkippable) : base(placementId, adFormatId, adChannelNumber, false)
        {
            defaultLifetime = 300f;
            skippable = audioSkippable;
        }

        /// <summary>
        /// Width over height, with 1e9 standing in for any size that has a zero or negative side.
        /// Example: 300 x 250 gives 1.2, and 0 x 250 gives 1e9.
        /// </summary>
        private static float GetRatio(Vector2 size)
        {
            float ret = 1e9f;
            if (size.x > 0f && size.y > 0f)
            {
                ret = size.x / size.y;
            }
            else
            {
                ret = 1e9f;
            }

            return ret;
        }

        /// <summary>
        /// Returns true when some audio slot was picked, which does not promise that an ad will
        /// load or play. The chosen slot's ratio is the one closest to maxSize's ratio. Among equal
        /// ratios, the width closest to maxSize.x wins. Example: maxSize 600 x 500 (1.2) with slots
        /// 320 x 50 (6.4) and 300 x 250 (1.2) picks 300 x 250. Adding a 600 x 500 slot ties on
        /// ratio and wins on width.
        /// </summary>
        internal static bool RequestAudioAd(Vector2 maxSize, bool autoPlay, bool isVoluntary = false, Action<bool> callback = null)
        {
            float targetRatio = GetRatio(maxSize);

            BeldenixAdContentAudio pickedContent = null;
            Vector2 pickedContentSize = new Vector2(0.0f, 0.0f);
            // Starts at the same sentinel GetRatio uses, and is overwritten by the first audio
            // slot found.
            float pickedContentRatio = 1e9f;
            foreach (BeldenixAdContent adContent in BeldenixSDK.ContentManager.adContents)
            {
                if (adContent is BeldenixAdContentAudio)
                {
                    BeldenixAdContentAudio audioContent = (BeldenixAdContentAudio)adContent;
                    Vector2 adContentSize = new Vector2(audioContent.adFormat.GetWidth(), audioContent.adFormat.GetHeight());

                    // The first audio slot is always taken. When maxSize has no usable size, the
                    // search stops there, so registration order decides.
                    if (pickedContent == null)
                    {
                        pickedContent = audioContent;
                        pickedContentSize = adContentSize;
                        pickedContentRatio = GetRatio(adContentSize);
                        if (maxSize.x <= 0f || maxSize.y <= 0f)
                        {
                            break;
                        }
                    }
                    else
                    {
                        float ratio = GetRatio(adContentSize);

                        // Ratios within 0.001 count as equal, and only then is the width compared.
                        // A slot with a different ratio replaces the pick only if it is strictly
                        // closer to the target.
                        if (Math.Abs(ratio - pickedContentRatio) < 0.001f)
                        {
                            if (Math.Abs(adContentSize.x - maxSize.x) < Math.Abs(pickedContentSize.x - maxSize.x))
                            {
                                pickedContent = audioContent;
                                pickedContentSize = adContentSize;
                                pickedContentRatio = ratio;
                            }
                        }
                        else if (Math.Abs(ratio - targetRatio) < Math.Abs(pickedContentRatio - targetRatio))
                        {
                            pickedContent = audioContent;
                            pickedContentSize = adContentSize;
                            pickedContentRatio = ratio;
                        }
                    }
                }
            }

            if (pickedContent != null)
            {
                // The static activeAudioContent marks the one slot allowed to load audio. CanLoad refuses every
                // other slot while it is set.
                activeAudioContent = pickedContent;

                // cancelledForLowVolume is set only when Update cancelled playback for low volume. Clearing cancelReported too
                // lets this new request report its own cancellation.
                if (pickedContent.cancelledForLowVolume)
                {
                    pickedContent.cancelledForLowVolume = false;
                    pickedContent.cancelReported = false;
                }

                // A new pending request is queued unless the slot already holds loaded audio for
                // the same voluntary flag. In that case the callback joins the active request, and
                // the active callback it replaces gets false.
                if (pickedContent.IsLoaded == false || pickedContent.IsExpired || pickedContent.audioAd == null || pickedContent.activeIsVoluntary != isVoluntary)
                {
                    BeldenixSDK.ContentManager.RequestLoad(pickedContent);
                    // CanLoad drops the pending request if it is still blocked PendingRequestTimeout (2.5 s) after
                    // this time.
                    pickedContent.pendingRequestTime = Time.unscaledTime;
                    pickedContent.hasPendingRequest = true;
                    pickedContent.pendingIsVoluntary = isVoluntary;
                    // Clearing lastLoadFailed takes this slot off NeedsLoad's RetryDelay path, so
                    // only the new request drives its next load.
                    pickedContent.lastLoadFailed = false;
                    // A request queued over another pending one replaces it, and the replaced
                    // callback is answered false at once. Example: two RequestAudioAd calls before
                    // loading leave only the second callback waiting.
                    if (pickedContent.pendingCallback != null)
                    {
                        Action<bool> callbackToCall = pickedContent.pendingCallback;
                        pickedContent.pendingCallback = null;
                        callbackToCall(false);
                    }
                    pickedContent.pendingCallback = callback;
                }
                else
                {
                    if (pickedContent.activeCallback != null)
                    {
                        Action<bool> callbackToCall = pickedContent.activeCallback;
                        pickedContent.activeCallback = null;
                        callbackToCall(false);
                    }
                    pickedContent.activeCallback = callback;
                }

                // Update starts playback on the next frame where IsLoaded is set and no audio is
                // playing.
                if (autoPlay)
                {
                    pickedContent.playWhenReady = true;
                }

                return true;
            }
            else
            {
                // No audio slot is registered with the content manager, so nothing is requested
                // and no callback is stored or called.
                return false;
            }
        }

        /// <summary>
        /// Stops every audio slot that is playing. StopPlayback(false) reports each one as not finished.
        /// </summary>
        internal static void StopAudioAds()
        {
            foreach (BeldenixAdContent adContent in BeldenixSDK.ContentManager.adContents)
            {
                if (adContent is BeldenixAdContentAudio)
                {
                    BeldenixAdContentAudio audioContent = (BeldenixAdContentAudio)adContent;
                    // Only slots with a playing clip are stopped. Loaded idle slots and pending
                    // requests are left as they are.
                    if (audioContent.audioAd != null && audioContent.audioAd.isPlaying == true)
                    {
                        audioContent.StopPlayback(false);
                    }
                }
            }
        }

        /// <summary>
        /// Audio slots keep no content visibility stats. With placementFields null,
        /// SetContentLoaded skips StartReceivingStats for them.
        /// </summary>
        internal override void CreateVisibilityStats()
        {
            placementFields = null;
        }

        /// <summary>
        /// Only records the reason. Nothing fails here; the reason is reported whenever
        /// SetContentFailed next runs, for example from timeout().
        /// </summary>
        internal void SetCancelReason(BeldenixCancelAudioAdReason reason)
        {
            cancelReason = reason;
        }

        /// <summary>
        /// The base runs first to end the load and notify OnContentFailed. Then the cancel reason
        /// is reported at most once per load, and then a voluntary callback is answered false.
        /// </summary>
        internal override void SetContentFailed()
        {
            if (disposed)
            {
                return;
            }

            base.SetContentFailed();

            // cancelReported limits the cancel report to once per load. OnStartLoad clears it.
            if (!cancelReported)
            {
                cancelReported = true;
                BeldenixSDK.ContentManager.OnCancelAudioAd(ActiveRequestInfo(), cancelReason);
            }

            FailCallback();
        }

        /// <summary>
        /// Answers at most one callback per call, and only for voluntary requests: the active one
        /// if present, otherwise the pending one. Non-voluntary callbacks are left for later paths.
        /// </summary>
        internal void FailCallback()
        {
            if (activeIsVoluntary && activeCallback != null)
            {
                Action<bool> callbackToCall = activeCallback;
                activeCallback = null;
                callbackToCall(false);
            }
            else if (pendingIsVoluntary && pendingCallback != null)
            {
                Action<bool> callbackToCall = pendingCallback;
                pendingCallback = null;
                callbackToCall(false);
            }
        }

        /// <summary>
        /// After the base visibility check, each frame refreshes the companion web view, starts or
        /// cancels playback, fires progress tracking, follows volume and pushes progress, mute and
        /// skip ratio to the placements.
        /// </summary>
        internal override void Update()
        {
            if (disposed)
            {
                return;
            }

            base.Update();

            // Stays 0 whenever no clip is playing, so placements show no progress then.
            float progress = 0f;

            if (companionBanner != null)
            {
                // The companion web view is updated every frame the banner exists, with true
                // passed to UpdateWebview.
                companionBanner.UpdateWebview(true);
            }

            if (audioAd != null)
            {
                // playWhenReady is used once. Below the MinVolume volume (0.3) the ad is cancelled instead of
                // played. cancelledForLowVolume then lets a later RequestAudioAd request clear cancelReported again.
                if (playWhenReady && IsLoaded && !audioAd.isPlaying)
                {
                    playWhenReady = false;
                    // When volume is already below MinVolume at play time, the cancel, the
                    // unfinished notice and the failed callback go out together. Once
                    // cancelReported is set, a repeat here does nothing.
                    if (GetVolume.CurrentVolume < MinVolume)
                    {
                        if (cancelReported == false)
                        {
                            cancelReported = true;
                            cancelledForLowVolume = true;
                            BeldenixSDK.ContentManager.OnCancelAudioAd(ActiveRequestInfo(), BeldenixCancelAudioAdReason.AudioVolumeTooLowOrMuted);
                            BeldenixSDK.ContentManager.OnFinishAudioAd(ActiveRequestInfo(), false);
                            FailCallback();
                        }
                    }
                    else
                    {
                        Play();
                    }
                }

                // The source volume is forced each frame to 0 when muted or 1 otherwise, and
                // playbackTime follows the source, so tracking URLs carry the current position.
                if (audioAd.isPlaying && audioAd.audioSource != null)
                {
                    audioAd.audioSource.volume = muted ? 0f : 1f;
                    playbackTime = audioAd.audioSource.time;
                    // clipLength is the clip length. OnAudioLoaded marks content loaded only when it is above zero.
                    // Example: 7.5 s into a 30 s clip gives 0.25.
                    float progressRatio = playbackTime / clipLength;
                    progress = progressRatio;

                    // Progress events stop for good once the lowest volume seen during play falls
                    // below MinVolume.
                    if (this.lowestVolume >= MinVolume)
                    {
                        // trackingStep steps through start and the three quartiles in order. Each fires
                        // once, and at most one fires per frame.
                        switch (trackingStep)
                        {
                            // Start fires on the first playing frame whatever the progress, with
                            // the impression URLs. Example: a 30 s clip passes steps 1 to 3 at 7.5
                            // s, 15 s and 22.5 s, one per frame at most.
                            case 0:
                                BeldenixSDK.ContentManager.OnContentStart(this);
                                FireTrackingEvent("start");
                                FireImpression();
                                trackingStep++;
                                break;
                            case 1:
                                if (progressRatio >= 0.25)
                                {
                                    BeldenixSDK.ContentManager.OnContentFirstQuartile(this);
                                    FireTrackingEvent("firstQuartile");
                                    trackingStep++;
                                }
                                break;
                            case 2:
                                if (progressRatio >= 0.5)
                                {
                                    BeldenixSDK.ContentManager.OnContentMidpoint(this);
                                    FireTrackingEvent("midpoint");
                                    trackingStep++;
                                }
                                break;
                            case 3:
                                if (progressRatio >= 0.75)
                                {
                                    BeldenixSDK.ContentManager.OnContentThirdQuartile(this);
                                    FireTrackingEvent("thirdQuartile");
                                    trackingStep++;
                                }
                                break;
                        }
                    }
                }

                // Called every frame the player exists, playing or not, after the tracking step.
                audioAd.UpdatePlaybackState();

                // shouldShow is true before playback first starts or while audio plays, and additionally
                // only when IsExpired is false or isVisible is true.
                shouldShow = (playbackStarted == false || (audioAd != null && audioAd.isPlaying) == true) && (IsExpired == false || isVisible == true);

                // Volume is sampled only while the clip plays. A drop below MinVolume that happens
                // while paused or stopped does not lower lowestVolume.
                if (audioAd != null && audioAd.isPlaying == true)
                {
                    float newVolumeRatio = GetVolume.CurrentVolume;
                    if (muted)
                        newVolumeRatio = 0f;

                    // lowestVolume only ever falls during play, and a mute counts as 0. Example: volume 0.5
                    // then 0.2 makes lowestVolume 0.2, below 0.3, so the active callback fails now and
                    // completion is later reported as false.
                    if (newVolumeRatio < lowestVolume)
                    {
                        lowestVolume = newVolumeRatio;
                        if (lowestVolume < MinVolume)
                        {
                            if (activeIsVoluntary && activeCallback != null)
                            {
                                Action<bool> callbackToCall = activeCallback;
                                activeCallback = null;
                                callbackToCall(false);
                            }
                            // incompleteReported ensures the low-volume notice is sent once per load.
                            if (incompleteReported == false)
                            {
                                incompleteReported = true;
                                BeldenixSDK.ContentManager.OnAudioAdIncompletePlaythrough(ActiveRequestInfo());
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a player the slot is never shown, whatever its load state.
                shouldShow = false;
            }

            // These run every frame even without a player. SetMuted with an unchanged value only
            // refreshes the placements and fires no tracking event.
            SetPlacementsProgress(progress);
            SetMuted(muted);
            // -1 goes to voluntary requests and non-skippable slots, 0.25 to skippable slots
            // serving a non-voluntary request.
            SetPlacementsSkipRatio(activeIsVoluntary || !skippable ? -1f : 0.25f);
        }

        /// <summary>
        /// A loaded clip cannot expire while it plays. The base lifetime check runs only when the
        /// slot is loaded and idle or has no player.
        /// </summary>
        internal override void UpdateExpiredStatus()
        {
            if (this.IsLoaded)
            {
                if (this.audioAd == null || this.audioAd.isPlaying == false)
                {
                    base.UpdateExpiredStatus();
                }
            }
        }

        /// <summary>
        /// Sends the same 0 to 1 ratio to every live placement. Null entries in the list are
        /// skipped.
        /// </summary>
        private void SetPlacementsProgress(float progress)
        {
            foreach (BeldenixPlacement aPlacement in placements)
            {
                if (aPlacement != null)
                {
                    aPlacement.SetProgress(progress);
                }
            }
        }

        /// <summary>
        /// Clicks are ignored until the slot is loaded.
        /// </summary>
        internal override void Interact(BeldenixPlacement placement, Vector2 hitPoint)
        {
            if (disposed || IsLoaded == false)
            {
                return;
            }

            BeldenixDebug.Log("Interact: " + this.placementId);

            // The companion click URL from vastData takes priority over the slot's clickUrl. Companion
            // click tracking fires even when neither URL is set.
            if (!string.IsNullOrEmpty(this.vastData?.CreativeClickThrough))
            {
                // The response's packed skAdNetwork data, if any, is passed with either click URL.
                OpenUrl.Open(this.vastData.CreativeClickThrough, this.adResponse.skAdNetwork?.Packed);
            }
            else if (!string.IsNullOrEmpty(this.adResponse?.clickUrl))
            {
                OpenUrl.Open(this.adResponse.clickUrl, this.adResponse.skAdNetwork?.Packed);
            }

            FireCompanionClickTracking();
        }

        internal void OnCompanionClickVisited()
        {
            if (disposed)
            {
                return;
            }
        }

        /// <summary>
        /// Only audio placements take a skip ratio. Other placement types in the list are ignored.
        /// </summary>
        private void SetPlacementsSkipRatio(float skipRatio)
        {
            foreach (BeldenixPlacement aPlacement in placements)
            {
                if (aPlacement != null && aPlacement is BeldenixPlacementAudio)
                {
                    ((BeldenixPlacementAudio)aPlacement).SetSkipRatio(skipRatio);
                }
            }
        }

        /// <summary>
        /// Toggling fires mute or unmute through SetMuted, since the value always changes.
        /// </summary>
        internal void ToggleMute()
        {
            SetMuted(!muted);
        }

        /// <summary>
        /// Placements get the new state on every call, while mute or unmute tracking fires only on
        /// a change. Example: muted false, then SetMuted(true) fires "mute", and a second
        /// SetMuted(true) fires nothing.
        /// </summary>
        internal void SetMuted(bool mute)
        {
            if (disposed)
            {
                return;
            }

            bool changed = muted != mute;

            muted = mute;

            foreach (BeldenixPlacement aPlacement in placements)
            {
                if (aPlacement != null && aPlacement is BeldenixPlacementAudio)
                {
                    ((BeldenixPlacementAudio)aPlacement).SetMuted(mute);
                }
            }

            if (changed)
            {
                if (mute)
                    FireTrackingEvent("mute");
                else
                    FireTrackingEvent("unmute");
            }
        }

        /// <summary>
        /// Fires the tracking URLs listed for eventName with the current position playbackTime. An event
        /// with no entry sends nothing.
        /// </summary>
        private void FireTrackingEvent(string eventName)
        {
            if (disposed)
            {
                return;
            }

            BeldenixDebug.Log("Fire event '" + eventName + "' for placement id: " + placementId);

            // Events are looked up by name in vastData.Trackings. Each URL goes through
            // BeldenixVast.ParseUrl with the media URL and the current playbackTime before it is
            // queued.
            if (vastData != null && vastData.Trackings.ContainsKey(eventName))
            {
                foreach (string trackEventUrl in vastData.Trackings[eventName])
                {
                    BeldenixDebug.Log(" - url: " + trackEventUrl);
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackEventUrl, vastData.MediaUrl, this.playbackTime, null));
                }
            }
        }

        /// <summary>
        /// Same as FireTrackingEvent but reads the companion's CreativeTrackings. In this class it
        /// is called only for "creativeView" from Play.
        /// </summary>
        private void FireCompanionEvent(string eventName)
        {
            if (disposed)
            {
                return;
            }

            BeldenixDebug.Log("Fire companion event '" + eventName + "' for placement id: " + placementId);

            if (vastData != null && vastData.CreativeTrackings.ContainsKey(eventName))
            {
                foreach (string trackEventUrl in vastData.CreativeTrackings[eventName])
                {
                    BeldenixDebug.Log(" - url: " + trackEventUrl);
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackEventUrl, vastData.MediaUrl, this.playbackTime, null));
                }
            }
        }

        /// <summary>
        /// Fires every companion click tracking URL on each accepted click. Nothing is limited to
        /// once per load here.
        /// </summary>
        private void FireCompanionClickTracking()
        {
            if (disposed)
            {
                return;
            }

            BeldenixDebug.Log("Fire click tracking event (companion) for placement id: " + placementId);

            if (vastData != null && vastData.CreativeClickTrackings != null)
            {
                foreach (string trackEventUrl in vastData.CreativeClickTrackings)
                {
                    BeldenixDebug.Log(" - url: " + trackEventUrl);
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackEventUrl, vastData.MediaUrl, this.playbackTime, null));
                }
            }
        }

        /// <summary>
        /// Called only from the start step in Update, so impressions go out once per load, on the
        /// first playing frame above MinVolume.
        /// </summary>
        private void FireImpression()
        {
            if (disposed)
            {
                return;
            }

            BeldenixDebug.Log("Fire vast impression event for placement id: " + placementId);

            if (vastData != null)
            {
                foreach (string impressionUrl in vastData.Impressions)
                {
                    BeldenixDebug.Log(" - url: " + impressionUrl);
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(impressionUrl, vastData.MediaUrl, this.playbackTime, null));
                }
            }
        }

        internal override void Unload()
        {
            // Banner and audio handlers are detached here. The static activeAudioContent is released only by the
            // slot that holds it.
            base.Unload();
            ReleaseCompanionBanner();
            ReleaseAudio();

            if (activeAudioContent == this)
            {
                activeAudioContent = null;
            }
        }

        /// <summary>
        /// Unload runs first so banner and player handlers are detached and the active slot is
        /// released before the base marks the slot disposed and clears its placements.
        /// </summary>
        internal override void Dispose()
        {
            this.Unload();
            base.Dispose();
        }

        /// <summary>
        /// Runs on a successful server answer. The clip is fetched at once when nothing plays, or
        /// deferred to StopPlayback when audio is playing.
        /// </summary>
        internal override void LoadContent()
        {
            if (disposed)
            {
                return;
            }

            base.LoadContent();

            vastData = null;
            wrapperCount = 0;

            // Allows the companion creativeView event again for the new load.
            creativeViewFired = false;

            // While audio plays, the reload is deferred through pendingReload, and StopPlayback starts it once
            // playback ends.
            if (audioAd == null || audioAd.isPlaying == false)
            {
                LoadMedia();
            }
            else
            {
                pendingReload = true;
            }
        }

        internal override bool CanLoad()
        {
            if (disposed)
            {
                return false;
            }

            // The base refuses while the slot is disposed or already loading.
            bool baseCanLoad = base.CanLoad();

            // Loading needs a pending request (hasPendingRequest), no other slot holding activeAudioContent, volume at least
            // MinVolume (0.3), and no audio playing.
            bool ret = (baseCanLoad && (activeAudioContent == null || activeAudioContent == this) && (hasPendingRequest == true && GetVolume.CurrentVolume >= MinVolume && (audioAd == null || audioAd.isPlaying == false)));

            // CanLoad is a query with a side effect: while it refuses, each call also checks
            // whether the pending request has waited past PendingRequestTimeout.
            if (!ret)
            {
                if (hasPendingRequest)
                {
                    // A request still blocked after PendingRequestTimeout (2.5 s) is dropped. The first matching
                    // cause is reported, then the pending callback gets false. Example: requested
                    // at 10.0 s and still blocked at 12.6 s.
                    if (Time.unscaledTime - pendingRequestTime > PendingRequestTimeout)
                    {
                        hasPendingRequest = false;
                        // Causes are tested in a fixed order (another active slot, own audio
                        // playing, low volume), and the first match is reported with the pending
                        // request's info.
                        if (activeAudioContent != null && activeAudioContent != this)
                        {
                            BeldenixSDK.ContentManager.OnCancelAudioAd(PendingRequestInfo(), BeldenixCancelAudioAdReason.AnotherAudioAdActive);
                        }
                        else if (audioAd != null && audioAd.isPlaying == true)
                        {
                            BeldenixSDK.ContentManager.OnCancelAudioAd(PendingRequestInfo(), BeldenixCancelAudioAdReason.CurrentAudioAdPlayingAudio);
                        }
                        else if (GetVolume.CurrentVolume < MinVolume)
                        {
                            BeldenixSDK.ContentManager.OnCancelAudioAd(PendingRequestInfo(), BeldenixCancelAudioAdReason.AudioVolumeTooLowOrMuted);
                        }
                        else
                        {
                            BeldenixSDK.ContentManager.OnCancelAudioAd(PendingRequestInfo(), BeldenixCancelAudioAdReason.Unknown);
                        }
                        
                        FailCallback();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Audio slots answer false here, where the base answers true.
        /// </summary>
        internal override bool IsAffectedByMaxActiveAdContents()
        {
            return false;
        }

        /// <summary>
        /// The base first marks the load running, stamps its start time and calls OnAdRequest. The
        /// load is then announced with PendingRequestInfo, because LoadMedia has not yet promoted
        /// the pending request.
        /// </summary>
        internal override void OnStartLoad()
        {
            if (disposed)
            {
                return;
            }

            base.OnStartLoad();

            // Claims activeAudioContent and resets the once-per-load report flags before announcing the load.
            activeAudioContent = this;

            cancelReported = false;
            cancelledForLowVolume = false;
            incompleteReported = false;

            cancelReason = BeldenixCancelAudioAdReason.Unknown;

            playbackStarted = false;

            BeldenixSDK.ContentManager.OnLoadAudioAd(PendingRequestInfo());
        }

        /// <summary>
        /// While the clip plays, a load timeout is ignored so the playing ad is not failed.
        /// Otherwise it fails as the base does, reporting the recorded cancel reason.
        /// </summary>
        internal override void timeout()
        {
            if (disposed)
            {
                return;
            }

            if (audioAd == null || audioAd.isPlaying == false)
            {
                SetContentFailed();
            }
        }

        /// <summary>
        /// Called from LoadContent, or from StopPlayback for a deferred reload. It needs adResponse
        /// from the latest server answer.
        /// </summary>
        private void LoadMedia()
        {
            if (disposed)
            {
                return;
            }

            // Turns the pending request into the active one. Any earlier active callback gets
            // false first, and clearing hasPendingRequest keeps CanLoad from timing the request out.
            if (activeIsVoluntary && activeCallback != null)
            {
                Action<bool> callbackToCall = activeCallback;
                activeCallback = null;
                callbackToCall(false);
            }
            activeIsVoluntary = pendingIsVoluntary;
            activeCallback = pendingCallback;
            hasPendingRequest = false;
            pendingIsVoluntary = false;
            pendingCallback = null;

            // Only the lowercase name of the VAST creative type is accepted. Any other media type
            // records InvalidData without failing the load here.
            if (adResponse.mediaType == CreativeType.VAST.ToString().ToLower())
            {
                // The coroutine runs on the content manager, and every resumption rechecks
                // disposed.
                BeldenixSDK.ContentManager.StartCoroutine(LoadVast(adResponse.assetContent, null));
            }
            else
            {
                SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
            }
        }

        /// <summary>
        /// Coroutine. Parses the VAST audio document, follows wrappers (at most wrapperLimit, counted in
        /// wrapperCount), then loads the companion banner (LoadCompanionBanner) and the audio (LoadAudio); the content is loaded
        /// when both are (OnCompanionLoaded, OnAudioLoaded). A document without audio stores InvalidData.
        /// </summary>
        private System.Collections.IEnumerator LoadVast(string assetContent, BeldenixVast wrapper)
        {
            if (disposed)
            {
                yield break;
            }

            // A parse error is logged and leaves vast null, which ends in the InvalidData failure
            // below.
            BeldenixVast vast = null;
            try
            {
                vast = new BeldenixVast(assetContent, adFormat.GetWidth(), adFormat.GetHeight(), CreativeType.AUDIO);
            }
            catch (Exception e)
            {
                BeldenixDebug.LogWarning("Invalid VAST document: " + e.Message);
            }

            if (vast != null && wrapper != null)
            {
                // When this document came from a wrapper, it is combined with that wrapper through
                // MergeWith before it is checked or used.
                vast.MergeWith(wrapper);
            }

            // Example: wrapperCount at 4 passes as 4 < 5 and becomes 5. The next wrapper fails the
            // test and falls through to the media URL check.
            if (vast != null && vast.IsWrapper && !string.IsNullOrEmpty(vast.VastAdTagUri) && wrapperCount++ < wrapperLimit)
            {
                using (UnityWebRequest request = UnityWebRequest.Get(vast.VastAdTagUri))
                {
                    yield return request.SendWebRequest();

                    if (disposed)
                    {
                        yield break;
                    }

                    // A failed wrapper fetch fails the whole load at once with NetworkError.
                    if (request.isNetworkError || request.isHttpError)
                    {
                        SetCancelReason(BeldenixCancelAudioAdReason.NetworkError);
                        SetContentFailed();
                        yield break;
                    }

                    // The nested call parses the fetched document with this wrapper and finishes
                    // the load itself, so the outer call just ends afterwards.
                    yield return LoadVast(request.downloadHandler.text, vast);
                }
                yield break;
            }

            // A final document with no media URL fails the load, including a wrapper that could no
            // longer be followed.
            if (vast == null || string.IsNullOrEmpty(vast.MediaUrl))
            {
                SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
                SetContentFailed();
                yield break;
            }

            vastData = vast;
            trackingStep = 0;
            // Both flags are raised before either load starts, so a handler that fires during
            // LoadCompanionBanner still sees the audio as pending.
            isLoadingCompanion = true;
            isLoadingAudio = true;
            LoadCompanionBanner();
            LoadAudio();
        }

        private void LoadCompanionBanner()
        {
            if (disposed)
            {
                return;
            }

            // Without a usable companion, this returns with isLoadingCompanion still raised, so
            // OnAudioLoaded will not mark the slot loaded.
            if (vastData == null)
            {
                BeldenixDebug.LogError("Cannot load companion banner without a vast document!");
                SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
                return;
            }

            // A companion needs either a URL in the VAST data or companionAssetUrl from adResponse.
            if (String.IsNullOrEmpty(vastData.CreativeUrl) && String.IsNullOrEmpty(adResponse.companionAssetUrl))
            {
                BeldenixDebug.LogError("Cannot load companion banner without a vast document with a valid companion asset!");
                SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
                return;
            }

            // Handlers are attached only when the banner is created, so repeated loads do not
            // subscribe twice. ReleaseCompanionBanner detaches them.
            if (companionBanner == null)
            {
                companionBanner = new BeldenixBannerAd();

                companionBanner.BannerLoadedEvent += OnCompanionLoaded;
                companionBanner.BannerErrorEvent += OnCompanionError;
                companionBanner.BannerHtmlClickVisited += OnCompanionClickVisited;
                companionBanner.BannerBecameInvalidEvent += OnCompanionBecameInvalid;
            }

            if (!string.IsNullOrEmpty(vastData.CreativeUrl))
            {
                // A GIF companion is wrapped in a minimal HTML page, with its URL HTML-encoded
                // into an img tag, and loaded as HTML at the creative's size.
                if (vastData.CreativeType == CreativeType.IMAGE && !String.IsNullOrEmpty(vastData.CreativeMimeType) && vastData.CreativeMimeType.ToLower() == "image/gif")
                {
                    string html = "<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><meta name = \"viewport\" content=\"width=device-width, initial-scale=1.0\"><style> html { overflow-x: hidden; overflow-y: hidden; } * { margin:0; padding:0; } </style></head><body><img style=\"display:block\" src=\"" + WebUtility.HtmlEncode(vastData.CreativeUrl) + "\" /></body></html>";

                    companionBanner.LoadFromHtml(html, CreativeType.HTML, vastData.CreativeWidth, vastData.CreativeHeight);
                }
                else
                {
                    // Any other creative URL loads directly, using the creative's own type and
                    // size.
                    companionBanner.LoadFromUrl(vastData.CreativeUrl, vastData.CreativeType, vastData.CreativeWidth, vastData.CreativeHeight);
                }
            }
            else if (!string.IsNullOrEmpty(vastData.CreativeHtmlContents) && vastData.CreativeType == CreativeType.HTML)
            {
                companionBanner.LoadFromHtml(vastData.CreativeHtmlContents, vastData.CreativeType, vastData.CreativeWidth, vastData.CreativeHeight);
            }
            else
            {
                // Fallback when VAST has neither a creative URL nor HTML contents: the response's
                // companionAssetUrl loads as an image at the VAST creative size.
                companionBanner.LoadFromUrl(adResponse.companionAssetUrl, CreativeType.IMAGE, vastData.CreativeWidth, vastData.CreativeHeight);
            }
        }

        /// <summary>
        /// When the clip is already loaded, the banner's texture is shown and the slot is marked
        /// loaded. SetContentLoaded(false) skips the loaded tracking URLs and OnContentLoaded, and
        /// OnAudioAdReadyToPlay reports readiness instead.
        /// </summary>
        private void OnCompanionLoaded()
        {
            if (disposed)
            {
                return;
            }

            isLoadingCompanion = false;

            if (companionBanner != null)
            {
                // When enabled is false the loaded banner is thrown away.
                if (enabled == false)
                {
                    ReleaseCompanionBanner();
                }
                else if (companionBanner.CurrentTexture != null)
                {
                    BeldenixDebug.Log("Companion banner loaded loadingAudioContent.");
                    if (isLoadingAudio == false)
                    {
                        SetShownTexture(companionBanner.CurrentTexture);
                        shouldShow = true;
                        SetMuted(false);

                        SetContentLoaded(false);

                        BeldenixSDK.ContentManager.OnAudioAdReadyToPlay(ActiveRequestInfo());
                    }
                }
                else
                {
                    BeldenixDebug.LogError("Banner loaded but no available texture!");
                    SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
                }
            }
            else
            {
                BeldenixDebug.LogError("Banner loaded called but banner is null!");
                SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
            }
        }

        /// <summary>
        /// The four handlers are detached before Clear, so the cleared banner no longer calls into
        /// this slot. Calling this again is harmless once the field is null.
        /// </summary>
        private void ReleaseCompanionBanner()
        {
            if (companionBanner != null)
            {
                companionBanner.BannerLoadedEvent -= OnCompanionLoaded;
                companionBanner.BannerErrorEvent -= OnCompanionError;
                companionBanner.BannerHtmlClickVisited -= OnCompanionClickVisited;
                companionBanner.BannerBecameInvalidEvent -= OnCompanionBecameInvalid;
                companionBanner.Clear();

                companionBanner = null;
            }
        }

        /// <summary>
        /// Same pattern as ReleaseCompanionBanner for the player's loaded, error and finished
        /// handlers.
        /// </summary>
        private void ReleaseAudio()
        {
            if (audioAd != null)
            {
                audioAd.AudioLoadedEvent -= OnAudioLoaded;
                audioAd.AudioErrorEvent -= OnAudioError;
                audioAd.AudioPlayFinishedEvent -= OnAudioPlayFinished;
                audioAd.Clear();

                audioAd = null;
            }
        }

        /// <summary>
        /// Only the flag and the reason change. The audio can still complete the load alone, since
        /// OnAudioLoaded then finds isLoadingCompanion clear.
        /// </summary>
        private void OnCompanionError()
        {
            if (disposed)
            {
                return;
            }

            isLoadingCompanion = false;
            SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
        }

        private void OnCompanionBecameInvalid()
        {
            if (disposed)
            {
                return;
            }

            // While isLoadingCompanion is set the banner counts as invalid data. Otherwise its texture is
            // cleared. The banner is released in both cases.
            if (isLoadingCompanion)
            {
                isLoadingCompanion = false;
                SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
            }
            else
            {
                SetShownTexture(null);
            }

            ReleaseCompanionBanner();
        }

        /// <summary>
        /// One player is reused across loads, and Load is called on it with the media URL and audio
        /// type of the current vastData.
        /// </summary>
        private void LoadAudio()
        {
            if (disposed)
            {
                return;
            }

            // Handlers are attached only when the player is created. ReleaseAudio detaches them.
            if (audioAd == null)
            {
                audioAd = new BeldenixAudioAd();

                audioAd.AudioLoadedEvent += OnAudioLoaded;
                audioAd.AudioErrorEvent += OnAudioError;
                audioAd.AudioPlayFinishedEvent += OnAudioPlayFinished;
            }

            audioAd.Load(vastData.MediaUrl, vastData.AudioType);
        }

        /// <summary>
        /// When the banner is already settled, its texture is shown if there is one, and the slot
        /// is marked loaded unless the load timed out. OnAudioAdReadyToPlay reports readiness.
        /// </summary>
        private void OnAudioLoaded()
        {
            if (disposed)
            {
                return;
            }

            isLoadingAudio = false;

            if (audioAd != null)
            {
                if (enabled == false)
                {
                    ReleaseAudio();
                }
                else if (audioAd.audioClip != null)
                {
                    clipLength = audioAd.audioClip.length;
                    playbackTime = 0f;

                    // A zero-length clip is rejected so that Update's playbackTime / clipLength
                    // stays defined.
                    if (clipLength > 0f)
                    {
                        BeldenixDebug.Log("Audio loaded.");
                        if (isLoadingCompanion == false)
                        {
                            if (companionBanner != null && companionBanner.CurrentTexture != null)
                            {
                                SetShownTexture(companionBanner.CurrentTexture);
                            }

                            // After a timeout, the clip stays loaded, but the slot is neither
                            // marked loaded nor reported ready.
                            if (timedOut == false)
                            {
                                shouldShow = true;
                                SetMuted(false);

                                SetContentLoaded(false);

                                BeldenixSDK.ContentManager.OnAudioAdReadyToPlay(ActiveRequestInfo());
                            }
                        }
                    }
                    else
                    {
                        BeldenixDebug.LogError("Audio loaded but it's duration is 0!");
                        SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
                    }
                }
                else
                {
                    BeldenixDebug.LogError("Audio loaded but no available audio clip!");
                    SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
                }
            }
            else
            {
                BeldenixDebug.LogError("Audio loaded called but audio is null!");
                SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
            }
        }

        /// <summary>
        /// Describes the pending request (pendingIsVoluntary). ActiveRequestInfo describes the active one (activeIsVoluntary).
        /// </summary>
        internal BeldenixAudioAdInfo PendingRequestInfo()
        {
            // companionSize comes from the slot's ad format, not from the loaded creative.
            BeldenixAudioAdInfo ret = new BeldenixAudioAdInfo();

            ret.isRewardedAd = pendingIsVoluntary;

            ret.companionSize = new Vector2(adFormat.GetWidth(), adFormat.GetHeight());

            return ret;
        }

        internal BeldenixAudioAdInfo ActiveRequestInfo()
        {
            BeldenixAudioAdInfo ret = new BeldenixAudioAdInfo();

            ret.isRewardedAd = activeIsVoluntary;

            ret.companionSize = new Vector2(adFormat.GetWidth(), adFormat.GetHeight());

            return ret;
        }

        /// <summary>
        /// Does nothing without a player. Calls to OnPlayAudioAd follow the player's Play, and
        /// playbackStarted is set last.
        /// </summary>
        internal void Play()
        {
            if (audioAd != null)
            {
                // lowestVolume starts at the volume when playback begins. Update can only lower it from
                // there.
                lowestVolume = GetVolume.CurrentVolume;
                audioAd.Play();
                BeldenixSDK.ContentManager.OnPlayAudioAd(ActiveRequestInfo());
                // creativeView fires once per load (LoadContent clears creativeViewFired), and only when a
                // companion texture exists and GetPlacementCount() is positive.
                if (this.companionBanner != null && this.companionBanner.CurrentTexture != null && this.GetPlacementCount() > 0 && !this.creativeViewFired)
                {
                    this.creativeViewFired = true;
                    this.FireCompanionEvent("creativeView");
                }
                // Once set, shouldShow in Update stays true only while the clip is playing.
                playbackStarted = true;
            }
        }

        /// <summary>
        /// Like OnCompanionError, this only records InvalidData. The load is not failed here.
        /// </summary>
        private void OnAudioError()
        {
            if (disposed)
            {
                return;
            }

            isLoadingAudio = false;
            SetCancelReason(BeldenixCancelAudioAdReason.InvalidData);
        }

        /// <summary>
        /// A natural end of playback counts as finished. StopAudioAds passes false instead.
        /// </summary>
        private void OnAudioPlayFinished()
        {
            if (disposed)
            {
                return;
            }

            StopPlayback(true);
        }

        /// <summary>
        /// Releases the player and unloads the slot, reports one of three outcomes, answers the
        /// active callback and runs any deferred reload. Example: finished with lowest 0.8 reports
        /// complete and true; finished with lowest 0.2 reports false; stopped early reports
        /// incomplete once, then false.
        /// </summary>
        internal void StopPlayback(bool finished)
        {
            if (audioAd != null)
            {
                this.playbackTime = clipLength;
                ReleaseAudio();
                // Unload clears IsLoaded, releases the banner and frees activeAudioContent if this
                // slot holds it, all before anything is reported.
                Unload();

                // Completion counts only if the clip finished and the volume never fell below MinVolume.
                if (finished && lowestVolume >= MinVolume)
                {
                    BeldenixSDK.ContentManager.OnContentComplete(this);
                    FireTrackingEvent("complete");
                    BeldenixDebug.Log("Audio finished playing");
                    BeldenixSDK.ContentManager.OnFinishAudioAd(ActiveRequestInfo(), true);
                }
                else if (finished)
                {
                    BeldenixDebug.Log("Audio finished playing, but volume (" + lowestVolume + ") was below minimum allowed.");
                    BeldenixSDK.ContentManager.OnFinishAudioAd(ActiveRequestInfo(), false);
                }
                else
                {
                    if (incompleteReported == false)
                    {
                        incompleteReported = true;
                        BeldenixSDK.ContentManager.OnAudioAdIncompletePlaythrough(ActiveRequestInfo());
                    }
                    BeldenixDebug.Log("Audio was stopped before end.");
                    BeldenixSDK.ContentManager.OnFinishAudioAd(ActiveRequestInfo(), false);
                }

                // Only a voluntary request that finished above MinVolume gets true. Every other
                // callback still waiting gets false, including non-voluntary ones after a full
                // play.
                if (finished == true && activeIsVoluntary && activeCallback != null && lowestVolume >= MinVolume)
                {
                    Action<bool> callbackToCall = activeCallback;
                    activeCallback = null;
                    callbackToCall(true);
                }
                else if (activeCallback != null)
                {
                    Action<bool> callbackToCall = activeCallback;
                    activeCallback = null;
                    callbackToCall(false);
                }
            }
            else
            {
                // Without a player there is nothing to report or answer. The slot is only
                // unloaded.
                Unload();
                BeldenixDebug.LogError("Audio finished playing, but audio is null!");
            }

            // Runs the load that LoadContent deferred while audio played, unless another slot has
            // claimed activeAudioContent.
            if (pendingReload)
            {
                pendingReload = false;
                // The callbacks above run first and may call RequestAudioAd, which can claim
                // another slot. The deferred reload then stays undone.
                if (activeAudioContent == null || activeAudioContent == this)
                {
                    activeAudioContent = this;
                    LoadMedia();
                }
            }
        }
    }
}
