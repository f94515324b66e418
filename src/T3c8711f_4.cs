using System;
using System.Net;
using Beldenix.Core.Native;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;


namespace Beldenix
{
    public sealed partial class T3c8711f_4 : T3c8711f_3
    {
        private static T3c8711f_4 F78;
        private BeldenixVast F77;
        private int F79 = 5;
        private int F80;
        private int F81;
        private bool F82;
        private bool F83;
        private bool F84;
        private BeldenixBannerAd F85;
        private BeldenixAudioAd F86;
        internal float F87 = -1f;
        internal bool F88;
        internal bool F89;
        internal bool F90;
        internal Action<bool> F91;
        internal bool F92;
        internal Action<bool> F93;
        internal float F94;
        private float F95;
        private float F96;
        private bool F97;
        private bool F98;
        private bool F99;
        private bool F100;
        internal bool F101;
        internal bool F102;
        internal bool F103;
        private BeldenixCancelAudioAdReason F104;
        internal static float F75 = 0.3f;
        private static float F76 = 2.5f;

        internal T3c8711f_4(string placementId, string adFormatId, int adChannelNumber, bool audioSkippable) : base(placementId, adFormatId, adChannelNumber, false)
        {
            F55 = 300f;
            F101 = audioSkippable;
        }

        /// <summary>
        /// Width-to-height ratio; a zero or negative side yields 1e9, so such a size ranks as
        /// extremely wide. Example: 300x250 gives 1.2.
        /// </summary>
        private static float M58(Vector2 size)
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
        /// Picks the audio slot whose shape best fits maxSize and queues a play request on it.
        /// Returns false only when no audio slot exists.
        /// </summary>
        internal static bool M59(Vector2 maxSize, bool autoPlay, bool isVoluntary = false, Action<bool> callback = null)
        {
            float targetRatio = M58(maxSize);

            T3c8711f_4 pickedContent = null;
            Vector2 pickedContentSize = new Vector2(0.0f, 0.0f);
            float pickedContentRatio = 1e9f;
            foreach (T3c8711f_3 adContent in BeldenixSDK.P26.F108)
            {
                if (adContent is T3c8711f_4)
                {
                    T3c8711f_4 placement = (T3c8711f_4)adContent;
                    Vector2 adContentSize = new Vector2(placement.F46.GetWidth(), placement.F46.GetHeight());

                    if (pickedContent == null)
                    {
                        pickedContent = placement;
                        pickedContentSize = adContentSize;
                        pickedContentRatio = M58(adContentSize);
                        // With a non-positive maxSize there is no target to compare against, so
                        // the first audio slot wins.
                        if (maxSize.x <= 0f || maxSize.y <= 0f)
                        {
                            break;
                        }
                    }
                    else
                    {
                        float ratio = M58(adContentSize);

                        // Ratios within 0.001 count as equal, and the tie goes to the width
                        // closest to maxSize.x. Otherwise the ratio closest to the target wins.
                        // Example: for 320x50 (6.4), a 320x100 slot (3.2) beats a 300x250 slot
                        // (1.2).
                        if (Math.Abs(ratio - pickedContentRatio) < 0.001f)
                        {
                            if (Math.Abs(adContentSize.x - maxSize.x) < Math.Abs(pickedContentSize.x - maxSize.x))
                            {
                                pickedContent = placement;
                                pickedContentSize = adContentSize;
                                pickedContentRatio = ratio;
                            }
                        }
                        else if (Math.Abs(ratio - targetRatio) < Math.Abs(pickedContentRatio - targetRatio))
                        {
                            pickedContent = placement;
                            pickedContentSize = adContentSize;
                            pickedContentRatio = ratio;
                        }
                    }
                }
            }

            if (pickedContent != null)
            {
                // The static F78 marks the one slot allowed to load audio. CanLoad refuses every
                // other slot while it is set.
                F78 = pickedContent;

                // F99 is set only when Update cancelled playback for low volume. Clearing F98 too
                // lets this new request report its own cancellation.
                if (pickedContent.F99)
                {
                    pickedContent.F99 = false;
                    pickedContent.F98 = false;
                }

                // A new pending request is queued unless the slot already holds loaded audio for
                // the same voluntary flag. In that case the callback joins the active request, and
                // the active callback it replaces gets false.
                if (pickedContent.P5 == false || pickedContent.P4 || pickedContent.F86 == null || pickedContent.F92 != isVoluntary)
                {
                    BeldenixSDK.P26.M98(pickedContent);
                    // CanLoad drops the pending request if it is still blocked F76 (2.5 s) after
                    // this time.
                    pickedContent.F87 = Time.unscaledTime;
                    pickedContent.F88 = true;
                    pickedContent.F90 = isVoluntary;
                    pickedContent.F49 = false;
                    if (pickedContent.F91 != null)
                    {
                        // The replaced pending callback gets false. It is cleared before the call,
                        // so a re-entrant call cannot deliver it twice.
                        Action<bool> callvackToCall = pickedContent.F91;
                        pickedContent.F91 = null;
                        callvackToCall(false);
                    }
                    pickedContent.F91 = callback;
                }
                else
                {
                    if (pickedContent.F93 != null)
                    {
                        Action<bool> callvackToCall = pickedContent.F93;
                        pickedContent.F93 = null;
                        callvackToCall(false);
                    }
                    pickedContent.F93 = callback;
                }

                // Update starts playback on the next frame where P5 is set and no audio is
                // playing.
                if (autoPlay)
                {
                    pickedContent.F89 = true;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stops every audio slot that is playing. M87(false) reports each one as not finished.
        /// </summary>
        internal static void M60()
        {
            foreach (T3c8711f_3 x in BeldenixSDK.P26.F108)
            {
                if (x is T3c8711f_4)
                {
                    T3c8711f_4 placement = (T3c8711f_4)x;
                    if (placement.F86 != null && placement.F86.isPlaying == true)
                    {
                        placement.M87(false);
                    }
                }
            }
        }

        internal override void CreateVisibilityStats()
        {
            placementFields = null;
        }

        /// <summary>
        /// Only stores the reason. SetContentFailed or CanLoad reports it later.
        /// </summary>
        internal void M61(BeldenixCancelAudioAdReason reason)
        {
            F104 = reason;
        }

        internal override void SetContentFailed()
        {
            if (F65)
            {
                return;
            }

            base.SetContentFailed();

            // F98 limits the cancel report to once per load. OnStartLoad clears it.
            if (!F98)
            {
                F98 = true;
                BeldenixSDK.P26.M126(M83(), F104);
            }

            M62();
        }

        /// <summary>
        /// Fails at most one callback: the active one when its request exists, otherwise the
        /// pending one. Each is cleared before it is invoked.
        /// </summary>
        internal void M62()
        {
            if (F92 && F93 != null)
            {
                Action<bool> callvackToCall = F93;
                F93 = null;
                callvackToCall(false);
            }
            else if (F90 && F91 != null)
            {
                Action<bool> callvackToCall = F91;
                F91 = null;
                callvackToCall(false);
            }
        }

        internal override void Update()
        {
            if (F65)
            {
                return;
            }

            base.Update();

            float a = 0f;

            if (F85 != null)
            {
                F85.UpdateWebview(true);
            }

            if (F86 != null)
            {
                // F89 is used once. Below the F75 volume (0.3) the ad is cancelled instead of
                // played. F99 then lets a later M59 request clear F98 again.
                if (F89 && P5 && !F86.isPlaying)
                {
                    F89 = false;
                    if (GetVolume.CurrentVolume < F75)
                    {
                        if (F98 == false)
                        {
                            F98 = true;
                            F99 = true;
                            BeldenixSDK.P26.M126(M83(), BeldenixCancelAudioAdReason.AudioVolumeTooLowOrMuted);
                            BeldenixSDK.P26.M129(M83(), false);
                            M62();
                        }
                    }
                    else
                    {
                        M84();
                    }
                }

                if (F86.isPlaying && F86.audioSource != null)
                {
                    // Muting works on the source volume every frame, so the clip keeps its
                    // position.
                    F86.audioSource.volume = F97 ? 0f : 1f;
                    F96 = F86.audioSource.time;
                    // F95 is the clip length. M81 marks content loaded only when it is above zero.
                    // Example: 7.5 s into a 30 s clip gives 0.25.
                    float progressRatio = F96 / F95;
                    a = progressRatio;

                    // Progress events stop for good once the lowest volume seen during play falls
                    // below F75.
                    if (this.F94 >= F75)
                    {
                        // F81 steps through start and the three quartiles in order. Each fires
                        // once, and at most one fires per frame.
                        switch (F81)
                        {
                            case 0:
                                BeldenixSDK.P26.M134(this);
                                M68("start");
                                M71();
                                F81++;
                                break;
                            case 1:
                                if (progressRatio >= 0.25)
                                {
                                    BeldenixSDK.P26.M135(this);
                                    M68("firstQuartile");
                                    F81++;
                                }
                                break;
                            case 2:
                                if (progressRatio >= 0.5)
                                {
                                    BeldenixSDK.P26.M136(this);
                                    M68("midpoint");
                                    F81++;
                                }
                                break;
                            case 3:
                                if (progressRatio >= 0.75)
                                {
                                    BeldenixSDK.P26.M137(this);
                                    M68("thirdQuartile");
                                    F81++;
                                }
                                break;
                        }
                    }
                }

                F86.UpdatePlaybackState();

                // F67 is true before playback first starts or while audio plays, and additionally
                // only when P4 is false or F53 is true.
                F67 = (F102 == false || (F86 != null && F86.isPlaying) == true) && (P4 == false || F53 == true);

                if (F86 != null && F86.isPlaying == true)
                {
                    float newVolumeRatio = GetVolume.CurrentVolume;
                    if (F97)
                        newVolumeRatio = 0f;

                    // F94 only ever falls during play, and a mute counts as 0. Example: volume 0.5
                    // then 0.2 makes F94 0.2, below 0.3, so the active callback fails now and
                    // completion is later reported as false.
                    if (newVolumeRatio < F94)
                    {
                        F94 = newVolumeRatio;
                        if (F94 < F75)
                        {
                            if (F92 && F93 != null)
                            {
                                Action<bool> callvackToCall = F93;
                                F93 = null;
                                callvackToCall(false);
                            }
                            // F100 ensures the low-volume notice is sent once per load.
                            if (F100 == false)
                            {
                                F100 = true;
                                BeldenixSDK.P26.M128(M83());
                            }
                        }
                    }
                }
            }
            else
            {
                F67 = false;
            }

            // Placements get 0 progress whenever the audio is not playing.
            M63(a);
            M67(F97);
            // -1 is passed for voluntary or non-skippable ads, otherwise 0.25.
            M65(F92 || !F101 ? -1f : 0.25f);
        }

        internal override void UpdateExpiredStatus()
        {
            // A slot that is playing is never checked for expiry, so it cannot expire mid-clip.
            if (this.P5)
            {
                if (this.F86 == null || this.F86.isPlaying == false)
                {
                    base.UpdateExpiredStatus();
                }
            }
        }

        private void M63(float progress)
        {
            foreach (BeldenixPlacement aPlacement in F50)
            {
                if (aPlacement != null)
                {
                    aPlacement.M344(progress);
                }
            }
        }

        internal override void Interact(BeldenixPlacement placement, Vector2 hitPoint)
        {
            if (F65 || P5 == false)
            {
                return;
            }

            BeldenixDebug.Log("Interact: " + this.F45);

            // The companion click URL from F77 takes priority over the slot's clickUrl. Companion
            // click tracking fires even when neither URL is set.
            if (!string.IsNullOrEmpty(this.F77?.CreativeClickThrough))
            {
                OpenUrl.Open(this.F77.CreativeClickThrough, this.F58.skAdNetwork?.Packed);
            }
            else if (!string.IsNullOrEmpty(this.F58?.clickUrl))
            {
                OpenUrl.Open(this.F58.clickUrl, this.F58.skAdNetwork?.Packed);
            }

            M70();
        }

        internal void M64()
        {
            if (F65)
            {
                return;
            }
        }

        private void M65(float skipRatio)
        {
            foreach (BeldenixPlacement aPlacement in F50)
            {
                if (aPlacement != null && aPlacement is BeldenixPlacementAudio)
                {
                    ((BeldenixPlacementAudio)aPlacement).M351(skipRatio);
                }
            }
        }

        internal void M66()
        {
            M67(!F97);
        }

        /// <summary>
        /// Every audio placement is set on each call, but mute or unmute is tracked only on a
        /// change. Update calls this each frame just to keep placements in sync.
        /// </summary>
        internal void M67(bool mute)
        {
            if (F65)
            {
                return;
            }

            bool changed = F97 != mute;

            F97 = mute;

            foreach (BeldenixPlacement aPlacement in F50)
            {
                if (aPlacement != null && aPlacement is BeldenixPlacementAudio)
                {
                    ((BeldenixPlacementAudio)aPlacement).M350(mute);
                }
            }

            if (changed)
            {
                if (mute)
                    M68("mute");
                else
                    M68("unmute");
            }
        }

        /// <summary>
        /// Fires the tracking URLs listed for eventName with the current position F96. An event
        /// with no entry sends nothing.
        /// </summary>
        private void M68(string eventName)
        {
            if (F65)
            {
                return;
            }

            BeldenixDebug.Log("Fire event '" + eventName + "' for placement id: " + F45);

            if (F77 != null && F77.Trackings.ContainsKey(eventName))
            {
                foreach (string trackEventUrl in F77.Trackings[eventName])
                {
                    BeldenixDebug.Log(" - url: " + trackEventUrl);
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackEventUrl, F77.MediaUrl, this.F96, null));
                }
            }
        }

        private void M69(string eventName)
        {
            if (F65)
            {
                return;
            }

            BeldenixDebug.Log("Fire companion event '" + eventName + "' for placement id: " + F45);

            if (F77 != null && F77.CreativeTrackings.ContainsKey(eventName))
            {
                foreach (string trackEventUrl in F77.CreativeTrackings[eventName])
                {
                    BeldenixDebug.Log(" - url: " + trackEventUrl);
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackEventUrl, F77.MediaUrl, this.F96, null));
                }
            }
        }

        private void M70()
        {
            if (F65)
            {
                return;
            }

            BeldenixDebug.Log("Fire click tracking event (companion) for placement id: " + F45);

            if (F77 != null && F77.CreativeClickTrackings != null)
            {
                foreach (string trackEventUrl in F77.CreativeClickTrackings)
                {
                    BeldenixDebug.Log(" - url: " + trackEventUrl);
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackEventUrl, F77.MediaUrl, this.F96, null));
                }
            }
        }

        private void M71()
        {
            if (F65)
            {
                return;
            }

            BeldenixDebug.Log("Fire vast impression event for placement id: " + F45);

            if (F77 != null)
            {
                foreach (string impressionUrl in F77.Impressions)
                {
                    BeldenixDebug.Log(" - url: " + impressionUrl);
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(impressionUrl, F77.MediaUrl, this.F96, null));
                }
            }
        }

        internal override void Unload()
        {
            // Banner and audio handlers are detached here. The static F78 is released only by the
            // slot that holds it.
            base.Unload();
            M76();
            M77();

            if (F78 == this)
            {
                F78 = null;
            }
        }

        internal override void Dispose()
        {
            this.Unload();
            base.Dispose();
        }

        internal override void LoadContent()
        {
            if (F65)
            {
                return;
            }

            base.LoadContent();

            F77 = null;
            F80 = 0;

            F103 = false;

            // While audio plays, the reload is deferred through F82, and M87 starts it once
            // playback ends.
            if (F86 == null || F86.isPlaying == false)
            {
                M72();
            }
            else
            {
                F82 = true;
            }
        }

        internal override bool CanLoad()
        {
            if (F65)
            {
                return false;
            }

            bool baseCanLoad = base.CanLoad();

            // Loading needs a pending request (F88), no other slot holding F78, volume at least
            // F75 (0.3), and no audio playing.
            bool ret = (baseCanLoad && (F78 == null || F78 == this) && (F88 == true && GetVolume.CurrentVolume >= F75 && (F86 == null || F86.isPlaying == false)));

            if (!ret)
            {
                if (F88)
                {
                    // A request still blocked after F76 (2.5 s) is dropped. The first matching
                    // cause is reported, then the pending callback gets false. Example: requested
                    // at 10.0 s and still blocked at 12.6 s.
                    if (Time.unscaledTime - F87 > F76)
                    {
                        F88 = false;
                        if (F78 != null && F78 != this)
                        {
                            BeldenixSDK.P26.M126(M82(), BeldenixCancelAudioAdReason.AnotherAudioAdActive);
                        }
                        else if (F86 != null && F86.isPlaying == true)
                        {
                            BeldenixSDK.P26.M126(M82(), BeldenixCancelAudioAdReason.CurrentAudioAdPlayingAudio);
                        }
                        else if (GetVolume.CurrentVolume < F75)
                        {
                            BeldenixSDK.P26.M126(M82(), BeldenixCancelAudioAdReason.AudioVolumeTooLowOrMuted);
                        }
                        else
                        {
                            BeldenixSDK.P26.M126(M82(), BeldenixCancelAudioAdReason.Unknown);
                        }
                        
                        M62();
                    }
                }
            }

            return ret;
        }

        internal override bool IsAffectedByMaxActiveAdContents()
        {
            return false;
        }

        internal override void OnStartLoad()
        {
            if (F65)
            {
                return;
            }

            base.OnStartLoad();

            // Claims F78 and resets the once-per-load report flags before announcing the load.
            F78 = this;

            F98 = false;
            F99 = false;
            F100 = false;

            F104 = BeldenixCancelAudioAdReason.Unknown;

            F102 = false;

            BeldenixSDK.P26.M124(M82());
        }

        internal override void timeout()
        {
            if (F65)
            {
                return;
            }

            // A timeout is ignored while audio plays.
            if (F86 == null || F86.isPlaying == false)
            {
                SetContentFailed();
            }
        }

        private void M72()
        {
            if (F65)
            {
                return;
            }

            // Turns the pending request into the active one. Any earlier active callback gets
            // false first, and clearing F88 keeps CanLoad from timing the request out.
            if (F92 && F93 != null)
            {
                Action<bool> callvackToCall = F93;
                F93 = null;
                callvackToCall(false);
            }
            F92 = F90;
            F93 = F91;
            F88 = false;
            F90 = false;
            F91 = null;

            // Only the VAST media type, compared with the lower-cased enum name, is loaded. Any
            // other type only stores a cancel reason.
            if (F58.mediaType == CreativeType.VAST.ToString().ToLower())
            {
                BeldenixSDK.P26.StartCoroutine(M73(F58.assetContent, null));
            }
            else
            {
                M61(BeldenixCancelAudioAdReason.InvalidData);
            }
        }

        /// <summary>
        /// Coroutine. Parses the VAST audio document, follows wrappers (at most F79, counted in
        /// F80), then loads the companion banner (M74) and the audio (M80); the content is loaded
        /// when both are (M75, M81). A document without audio stores InvalidData.
        /// </summary>
        private System.Collections.IEnumerator M73(string assetContent, BeldenixVast wrapper)
        {
            if (F65)
            {
                yield break;
            }

            BeldenixVast vast = null;
            try
            {
                vast = new BeldenixVast(assetContent, F46.GetWidth(), F46.GetHeight(), CreativeType.AUDIO);
            }
            catch (Exception e)
            {
                BeldenixDebug.LogWarning("Invalid VAST document: " + e.Message);
            }

            if (vast != null && wrapper != null)
            {
                vast.MergeWith(wrapper);
            }

            if (vast != null && vast.IsWrapper && !string.IsNullOrEmpty(vast.VastAdTagUri) && F80++ < F79)
            {
                using (UnityWebRequest request = UnityWebRequest.Get(vast.VastAdTagUri))
                {
                    yield return request.SendWebRequest();

                    if (F65)
                    {
                        yield break;
                    }

                    if (request.isNetworkError || request.isHttpError)
                    {
                        M61(BeldenixCancelAudioAdReason.NetworkError);
                        SetContentFailed();
                        yield break;
                    }

                    yield return M73(request.downloadHandler.text, vast);
                }
                yield break;
            }

            if (vast == null || string.IsNullOrEmpty(vast.MediaUrl))
            {
                M61(BeldenixCancelAudioAdReason.InvalidData);
                SetContentFailed();
                yield break;
            }

            F77 = vast;
            F81 = 0;
            F83 = true;
            F84 = true;
            M74();
            M80();
        }

        private void M74()
        {
            if (F65)
            {
                return;
            }

            if (F77 == null)
            {
                BeldenixDebug.LogError("Cannot load companion banner without a vast document!");
                M61(BeldenixCancelAudioAdReason.InvalidData);
                return;
            }

            // A companion needs either a URL in the VAST data or companionAssetUrl from F58.
            if (String.IsNullOrEmpty(F77.CreativeUrl) && String.IsNullOrEmpty(F58.companionAssetUrl))
            {
                BeldenixDebug.LogError("Cannot load companion banner without a vast document with a valid companion asset!");
                M61(BeldenixCancelAudioAdReason.InvalidData);
                return;
            }

            // Handlers are attached only when the banner is created, so repeated loads do not
            // subscribe twice. M76 detaches them.
            if (F85 == null)
            {
                F85 = new BeldenixBannerAd();

                F85.BannerLoadedEvent += M75;
                F85.BannerErrorEvent += M78;
                F85.BannerHtmlClickVisited += M64;
                F85.BannerBecameInvalidEvent += M79;
            }

            if (!string.IsNullOrEmpty(F77.CreativeUrl))
            {
                // GIF companions are wrapped in an HTML page. HtmlEncode keeps quotes in the URL
                // from ending the src attribute.
                if (F77.CreativeType == CreativeType.IMAGE && !String.IsNullOrEmpty(F77.CreativeMimeType) && F77.CreativeMimeType.ToLower() == "image/gif")
                {
                    string html = "<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><meta name = \"viewport\" content=\"width=device-width, initial-scale=1.0\"><style> html { overflow-x: hidden; overflow-y: hidden; } * { margin:0; padding:0; } </style></head><body><img style=\"display:block\" src=\"" + WebUtility.HtmlEncode(F77.CreativeUrl) + "\" /></body></html>";

                    F85.LoadFromHtml(html, CreativeType.HTML, F77.CreativeWidth, F77.CreativeHeight);
                }
                else
                {
                    F85.LoadFromUrl(F77.CreativeUrl, F77.CreativeType, F77.CreativeWidth, F77.CreativeHeight);
                }
            }
            else if (!string.IsNullOrEmpty(F77.CreativeHtmlContents) && F77.CreativeType == CreativeType.HTML)
            {
                F85.LoadFromHtml(F77.CreativeHtmlContents, F77.CreativeType, F77.CreativeWidth, F77.CreativeHeight);
            }
            else
            {
                F85.LoadFromUrl(F58.companionAssetUrl, CreativeType.IMAGE, F77.CreativeWidth, F77.CreativeHeight);
            }
        }

        private void M75()
        {
            if (F65)
            {
                return;
            }

            F83 = false;

            if (F85 != null)
            {
                // When F64 is false the loaded banner is thrown away.
                if (F64 == false)
                {
                    M76();
                }
                else if (F85.CurrentTexture != null)
                {
                    BeldenixDebug.Log("Companion banner loaded loadingAudioContent.");
                    if (F84 == false)
                    {
                        M50(F85.CurrentTexture);
                        F67 = true;
                        M67(false);

                        SetContentLoaded(false);

                        BeldenixSDK.P26.M125(M83());
                    }
                }
                else
                {
                    BeldenixDebug.LogError("Banner loaded but no available texture!");
                    M61(BeldenixCancelAudioAdReason.InvalidData);
                }
            }
            else
            {
                BeldenixDebug.LogError("Banner loaded called but banner is null!");
                M61(BeldenixCancelAudioAdReason.InvalidData);
            }
        }

        private void M76()
        {
            if (F85 != null)
            {
                F85.BannerLoadedEvent -= M75;
                F85.BannerErrorEvent -= M78;
                F85.BannerHtmlClickVisited -= M64;
                F85.BannerBecameInvalidEvent -= M79;
                F85.Clear();

                F85 = null;
            }
        }

        private void M77()
        {
            if (F86 != null)
            {
                F86.AudioLoadedEvent -= M81;
                F86.AudioErrorEvent -= M85;
                F86.AudioPlayFinishedEvent -= M86;
                F86.Clear();

                F86 = null;
            }
        }

        private void M78()
        {
            if (F65)
            {
                return;
            }

            F83 = false;
            M61(BeldenixCancelAudioAdReason.InvalidData);
        }

        private void M79()
        {
            if (F65)
            {
                return;
            }

            // While F83 is set the banner counts as invalid data. Otherwise its texture is
            // cleared. The banner is released in both cases.
            if (F83)
            {
                F83 = false;
                M61(BeldenixCancelAudioAdReason.InvalidData);
            }
            else
            {
                M50(null);
            }

            M76();
        }

        private void M80()
        {
            if (F65)
            {
                return;
            }

            // Handlers are attached only when the player is created. M77 detaches them.
            if (F86 == null)
            {
                F86 = new BeldenixAudioAd();

                F86.AudioLoadedEvent += M81;
                F86.AudioErrorEvent += M85;
                F86.AudioPlayFinishedEvent += M86;
            }

            F86.Load(F77.MediaUrl, F77.AudioType);
        }

        private void M81()
        {
            if (F65)
            {
                return;
            }

            F84 = false;

            if (F86 != null)
            {
                if (F64 == false)
                {
                    M77();
                }
                else if (F86.audioClip != null)
                {
                    // A clip of zero length is treated as invalid data and is never marked loaded.
                    F95 = F86.audioClip.length;
                    F96 = 0f;

                    if (F95 > 0f)
                    {
                        BeldenixDebug.Log("Audio loaded.");
                        if (F83 == false)
                        {
                            // The companion texture is applied if it is already available, so
                            // audio need not wait for it.
                            if (F85 != null && F85.CurrentTexture != null)
                            {
                                M50(F85.CurrentTexture);
                            }

                            if (F66 == false)
                            {
                                F67 = true;
                                M67(false);

                                SetContentLoaded(false);

                                BeldenixSDK.P26.M125(M83());
                            }
                        }
                    }
                    else
                    {
                        BeldenixDebug.LogError("Audio loaded but it's duration is 0!");
                        M61(BeldenixCancelAudioAdReason.InvalidData);
                    }
                }
                else
                {
                    BeldenixDebug.LogError("Audio loaded but no available audio clip!");
                    M61(BeldenixCancelAudioAdReason.InvalidData);
                }
            }
            else
            {
                BeldenixDebug.LogError("Audio loaded called but audio is null!");
                M61(BeldenixCancelAudioAdReason.InvalidData);
            }
        }

        /// <summary>
        /// Describes the pending request (F90). M83 describes the active one (F92).
        /// </summary>
        internal BeldenixAudioAdInfo M82()
        {
            BeldenixAudioAdInfo ret = new BeldenixAudioAdInfo();

            ret.isRewardedAd = F90;

            Vector2 size = new Vector2(F46.GetWidth(), F46.GetHeight());

            ret.companionSize = size;

            return ret;
        }

        internal BeldenixAudioAdInfo M83()
        {
            BeldenixAudioAdInfo ret = new BeldenixAudioAdInfo();

            ret.isRewardedAd = F92;

            Vector2 size = new Vector2(F46.GetWidth(), F46.GetHeight());

            ret.companionSize = size;

            return ret;
        }

        internal void M84()
        {
            if (F86 != null)
            {
                // F94 starts at the volume when playback begins. Update can only lower it from
                // there.
                F94 = GetVolume.CurrentVolume;
                F86.Play();
                BeldenixSDK.P26.M127(M83());
                // creativeView fires once per load (LoadContent clears F103), and only when a
                // companion texture exists and M49() is positive.
                if (this.F85 != null && this.F85.CurrentTexture != null && this.M49() > 0 && !this.F103)
                {
                    this.F103 = true;
                    this.M69("creativeView");
                }
                F102 = true;
            }
        }

        private void M85()
        {
            if (F65)
            {
                return;
            }

            F84 = false;
            M61(BeldenixCancelAudioAdReason.InvalidData);
        }

        private void M86()
        {
            if (F65)
            {
                return;
            }

            M87(true);
        }

        internal void M87(bool finished)
        {
            if (F86 != null)
            {
                // The position is set to the full length so the complete event reports the end of
                // the clip.
                this.F96 = F95;
                M77();
                Unload();

                // Completion counts only if the clip finished and the volume never fell below F75.
                if (finished && F94 >= F75)
                {
                    BeldenixSDK.P26.M138(this);
                    M68("complete");
                    BeldenixDebug.Log("Audio finished playing");
                    BeldenixSDK.P26.M129(M83(), true);
                }
                else if (finished)
                {
                    BeldenixDebug.Log("Audio finished playing, but volume (" + F94 + ") was below minimum allowed.");
                    BeldenixSDK.P26.M129(M83(), false);
                }
                else
                {
                    if (F100 == false)
                    {
                        F100 = true;
                        BeldenixSDK.P26.M128(M83());
                    }
                    BeldenixDebug.Log("Audio was stopped before end.");
                    BeldenixSDK.P26.M129(M83(), false);
                }

                // The active callback gets true only for a valid completion of an active request,
                // and false in every other case.
                if (finished == true && F92 && F93 != null && F94 >= F75)
                {
                    Action<bool> callvackToCall = F93;
                    F93 = null;
                    callvackToCall(true);
                }
                else if (F93 != null)
                {
                    Action<bool> callvackToCall = F93;
                    F93 = null;
                    callvackToCall(false);
                }
            }
            else
            {
                Unload();
                BeldenixDebug.LogError("Audio finished playing, but audio is null!");
            }

            // Runs the load that LoadContent deferred while audio played, unless another slot has
            // claimed F78.
            if (F82)
            {
                F82 = false;
                if (F78 == null || F78 == this)
                {
                    F78 = this;
                    M72();
                }
            }
        }
    }
}
