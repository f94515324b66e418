/*
 * Plays a video ad for a placement through a VideoPlayer that renders into a RenderTexture, with a
 * hidden, scene-persistent audio object. LoadContent sets up the player once, then LoadMedia picks
 * a direct video URL or VAST text by the response's mediaType. LoadVast follows wrapper chains
 * recursively and passes the inline media URL to LoadVideo. On Android, LoadVideo first downloads
 * the file to a cache, then sets the player URL, waits for playback and marks the content loaded.
 * While playing, LateUpdate steps trackingStep through start and quartile events and recomputes
 * audio, OnLoopPointReached fires complete and runs deferred reloads, and Unload tears down the
 * player, audio object, texture and cached file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.Networking;

namespace Beldenix
{
    /// <summary>
    /// Content for ad with event-based placement - video.
    /// </summary>
    public sealed partial class BeldenixAdContentVideo : BeldenixAdContent
    {
        /// <summary>
        /// Range in world units, shared by all instances. It becomes each new audio source's
        /// maxDistance, and UpdateAudio reads it every frame as the distance beyond which volume is
        /// zero and placements no longer pull the audio position.
        /// </summary>
        internal static float MaxAudioDistance = 15f;
        /// <summary>
        /// Multiplier applied to every computed ad volume, together with BeldenixSDK.VideoVolumeMultiplier.
        /// </summary>
        internal static float AudioVolumeFactor = 0.75f;
        
        /// <inheritdoc />
        internal BeldenixAdContentVideo(string placementId, string adFormatId, int adChannelNumber, bool isPoolAdContent)
            : base(placementId, adFormatId, adChannelNumber, isPoolAdContent)
        {
            // Cached once here and read in LoadVideo to decide whether the video is downloaded to
            // a local cache file before playback.
            isAndroid = Application.platform == RuntimePlatform.Android;
        }

        private AudioSource audioSource;

        /// <summary>
        /// Created with the player in SetupVideoPlayer, hidden and kept across scene loads.
        /// UpdateAudio moves it every playing frame, and Unload destroys it.
        /// </summary>
        private GameObject audioObject;
        /// <summary>
        /// Several methods treat null here as "not set up yet or unloaded", including the wait
        /// condition in LoadVideo.
        /// </summary>
        internal VideoPlayer videoPlayer;

        /// <summary>
        /// Maximum number of VAST wrapper hops. With 5, wrappers one to five are followed and a
        /// sixth fails the content.
        /// </summary>
        private int retryLimit = 5;
        /// <summary>
        /// Set only when an inline VAST ad resolves, and cleared by LoadContent. While null,
        /// impressions, tracking events, click tracking and error reports send nothing.
        /// </summary>
        private BeldenixVast vastData;

        /// <summary>
        /// Reset by each LoadContent and incremented once per followed wrapper in LoadVast.
        /// </summary>
        private int retryCount = 0;
        /// <summary>
        /// 0 means start is pending, 1 to 3 mean a quartile is pending, 4 means waiting for the end
        /// of the clip, and 5 means complete has fired. LoadVideo resets it to 0 before assigning a
        /// new URL.
        /// </summary>
        private int trackingStep;
        /// <summary>
        /// Set when LoadContent arrives during playback. OnLoopPointReached consumes it, so the
        /// running clip finishes before the new media loads.
        /// </summary>
        private bool pendingReload;
        private bool isAndroid;
        /// <summary>
        /// Sized from adResponse width and height when the player is first created. Later loads
        /// reuse it because setup runs only once per player.
        /// </summary>
        private RenderTexture renderTexture;
        /// <summary>
        /// File name inside the cache, not a full path, of the current Android download. It is
        /// deleted on Unload or after a newer video starts playing.
        /// </summary>
        private String localVideoFileName;
        /// <summary>
        /// Set when an Android load begins and cleared only after the wait for playback in
        /// LoadVideo ends.
        /// </summary>
        internal bool isDownloadingFile = false;

        /// <summary>
        /// Creates the player, texture and audio only while videoPlayer is null. A later
        /// LoadContent keeps the existing objects, so width, height and texture format come from
        /// the first response.
        /// </summary>
        private void SetupVideoPlayer()
        {
            if (videoPlayer == null)
            {
                // Added to the SDK's own game object, so every video content adds one more
                // VideoPlayer component to that same object.
                videoPlayer = BeldenixSDK.Instance.gameObject.AddComponent<VideoPlayer>();

                // must be currently set to RenderTexture to allow to use player out of the scene
                videoPlayer.renderMode = VideoRenderMode.RenderTexture;

                // target texture
                renderTexture = new RenderTexture(adResponse.width, adResponse.height, 0,
                    BeldenixSDK.DefaultVideoTextureFormat ? RenderTextureFormat.Default : RenderTextureFormat.RGB565);
                videoPlayer.targetTexture = renderTexture;
                // With looping, the clip restarts by itself, and loopPointReached fires at each
                // end. That event drives complete tracking and deferred reloads.
                videoPlayer.isLooping = true;
                videoPlayer.loopPointReached += OnLoopPointReached;
                videoPlayer.errorReceived += OnErrorReceived;
                videoPlayer.aspectRatio = VideoAspectRatio.FitInside;

                // audio
                audioObject = new GameObject("BeldenixAdContentVideo Audio " + placementId);
                // Hidden from the hierarchy and kept across scene loads, so it lives until Unload
                // destroys it.
                audioObject.hideFlags = HideFlags.HideInHierarchy;
                GameObject.DontDestroyOnLoad(audioObject);

                // attach audio source explicitly
                audioSource = audioObject.AddComponent<AudioSource>();
                audioSource.minDistance = 0.1f;
                audioSource.maxDistance = BeldenixAdContentVideo.MaxAudioDistance;
                audioSource.rolloffMode = AudioRolloffMode.Linear;
                // Mostly 3D, so distance attenuation and panning apply but part of the sound stays
                // 2D.
                audioSource.spatialBlend = 0.75f; // 0... 2D, 1... 3D
                // Removes the pitch shift that would otherwise follow from moving the audio object
                // every frame.
                audioSource.dopplerLevel = 0;

                // set audio source
                videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
                // Routes only audio track 0 into the source. Other tracks of the clip are not
                // connected.
                videoPlayer.SetTargetAudioSource(0, audioSource);

                // setup audio
                UpdateAudio();
            }
        }

        /// <summary>
        /// Always restarts VAST resolution by clearing vastData and retryCount before loading. When
        /// the current clip is playing, this also stops its VAST tracking until the deferred
        /// reload.
        /// </summary>
        internal override void LoadContent()
        {
            if (this.disposed) return;
            
            base.LoadContent();

            SetupVideoPlayer();

            vastData = null;
            retryCount = 0;

            // A playing clip is not interrupted. The reload waits for its loop point. A paused or
            // not-yet-started player loads at once.
            if (!videoPlayer.isPlaying)
            {
                LoadMedia();
            }
            else
            {
                pendingReload = true;
            }
        }

        private void LoadMedia()
        {
            if (this.disposed) return;
            
            // Compares against lower-cased enum names. A VIDEO response reads a URL, a VAST
            // response reads inline XML text, and any other value, including null, fails the
            // content.
            if (adResponse.mediaType == CreativeType.VIDEO.ToString().ToLower())
            {
                // Coroutines run on ContentManager's object, so they keep going independently of
                // this content. For that reason every coroutine step rechecks disposed.
                BeldenixSDK.ContentManager.StartCoroutine(LoadVideo(adResponse.assetUrl));
            }
            else if (adResponse.mediaType == CreativeType.VAST.ToString().ToLower())
            {
                // Passing a null wrapper marks the top of a possible wrapper chain, so nothing is
                // merged into the first document.
                BeldenixSDK.ContentManager.StartCoroutine(LoadVast(adResponse.assetContent, null));
            }
            else
            {
                this.SetContentFailed();
            }
        }

        internal override void Update()
        {
            if (this.disposed) return;
            
            base.Update();
        }

        private void UpdateAudio()
        {
            if (this.disposed) return;
            
            if (videoPlayer == null)
                return;

            // With no camera, volume is zero and the audio object is not moved.
            Camera camera = BeldenixSDK.RenderingEngine.GetCamera();
            if (camera == null)
            {
                // no camera, no sound
                audioSource.volume = 0;
            }
            else
            {
                // An orthographic camera gives no useful distance, so volume follows the highest
                // viewability of this content's placements instead.
                if (camera.orthographic)
                {
                    // get max view factor
                    var viewTracker = BeldenixSDK.AdBreaks;
                    // The volume set below adds the previous volume back in. Starting from 0, with
                    // viewability 1 and both multipliers at 0.75 and 1, the first frame gives
                    // 0.375 and the next gives (0.375 + 0.5) × 0.75 ≈ 0.656.
                    float maxViewFactor = 0f;
                    foreach (BeldenixPlacement placement in placements)
                    {
                        if (placement != null)
                        {
                            var placementView = viewTracker.GetPlacementObserver(placement);
                            if (placementView != null)
                            {
                                float viewFactor = placementView.viewability;
                                if (viewFactor > maxViewFactor)
                                {
                                    maxViewFactor = viewFactor;
                                }
                            }
                        }
                    }

                    // set final
                    audioSource.volume = (audioSource.volume + maxViewFactor * 0.5f) * AudioVolumeFactor * BeldenixSDK.VideoVolumeMultiplier;

                    // attach audio to camera's position
                    audioObject.transform.position = camera.transform.position;
                }
                else
                {
                    // camera's position
                    Vector3 cameraPos = camera.transform.position;

                    // snap attached audio object to camera
                    float camDistToCenter = GetNearestPlacementDistance(cameraPos);
                    // The audio object starts from the camera position and is moved at most 1 unit
                    // per frame toward the weighted centre of placements in range.
                    Vector3 audioSummedPos = cameraPos;

                    // max volume
                    float max = Mathf.Max(0f, Mathf.Min(BeldenixAdContentVideo.MaxAudioDistance, BeldenixAdContentVideo.MaxAudioDistance - camDistToCenter));
                    // Example with a 15 unit range: a center distance of 5 gives 10 / 15 = 0.667,
                    // times 0.75 = 0.5 before VideoVolumeMultiplier. A distance of 15 or more gives 0. The Min caps
                    // the factor at 1.
                    float finalVol = max / BeldenixAdContentVideo.MaxAudioDistance;
                    audioSource.volume = finalVol * AudioVolumeFactor * BeldenixSDK.VideoVolumeMultiplier;

                    // When even the nearest placement is out of range, the audio object keeps its
                    // previous position and only the volume changes, which is 0 in that case.
                    if (camDistToCenter <= BeldenixAdContentVideo.MaxAudioDistance)
                    {
                        // weighted avg pos for all placements in the range
                        float dirsSummedWeight = 0f;
                        Vector3 dirsSummed = new Vector3(0f, 0f, 0f);
                        foreach (BeldenixPlacement placement in placements)
                        {
                            if (placement != null)
                            {
                                Vector3 placementPos = placement.gameObject.transform.position;
                                float dist = Vector3.Distance(placementPos, cameraPos);
                                if (dist <= BeldenixAdContentVideo.MaxAudioDistance)
                                {
                                    // Weight falls linearly from 1 at the camera to 0 at the range
                                    // edge, then is squared. With range 15, distances 3 and 12
                                    // give 0.8² = 0.64 and 0.2² = 0.04, so nearer placements
                                    // dominate the average.
                                    float weight = (BeldenixAdContentVideo.MaxAudioDistance - dist) / BeldenixAdContentVideo.MaxAudioDistance;
                                    weight *= weight; // squared!

                                    dirsSummedWeight += weight;
                                    dirsSummed += new Vector3(
                                        placementPos.x * weight,
                                        placementPos.y * weight,
                                        placementPos.z * weight
                                    );
                                }
                            }
                        }

                        // move towards
                        if (dirsSummedWeight > 0f)
                        {
                            // normalize
                            dirsSummed = new Vector3(
                                dirsSummed.x / dirsSummedWeight,
                                dirsSummed.y / dirsSummedWeight,
                                dirsSummed.z / dirsSummedWeight
                            );

                            // move towards the direction
                            audioObject.transform.position = Vector3.MoveTowards(audioSummedPos, dirsSummed, 1f);
                        }
                    }
                }
            }
        }

        internal override void LateUpdate()
        {
            if (this.disposed) return;
            
            base.LateUpdate();

            // only in play mode
            if (!Application.isPlaying) return;

            // check
            if (videoPlayer == null || !videoPlayer.isPlaying) return;

            // get progress
            double videoProgress = videoPlayer.time / videoPlayer.length;

            // do tracking events by playing progress
            switch (trackingStep)
            {
                // Fires on the first LateUpdate in which the player reports playing after a load.
                // Impression and start happen together, once per load.
                case 0:
                    BeldenixSDK.ContentManager.OnContentStart(this);

                    // fire impression
                    FireImpression();

                    // fire track event for start
                    FireTrackingEvent("start");

                    // iterate
                    trackingStep++;
                    
                    break;
                case 1:
                    // Each case advances at most one step per frame, and break keeps the step
                    // until the threshold is met. For a 20 s clip, time 5.1 gives 0.255 and fires
                    // firstQuartile. A jump past several thresholds catches up over the following
                    // frames.
                    if (videoProgress < 0.25) break;
                    BeldenixSDK.ContentManager.OnContentFirstQuartile(this);
                    
                    // fire track event for first quartile
                    FireTrackingEvent("firstQuartile");

                    // iterate
                    trackingStep++;
                    
                    break;
                case 2:
                    if (videoProgress < 0.5) break;
                    BeldenixSDK.ContentManager.OnContentMidpoint(this);
                    
                    // fire track event for midpoint
                    FireTrackingEvent("midpoint");

                    // iterate
                    trackingStep++;
                    
                    break;
                case 3:
                    if (videoProgress < 0.75) break;
                    BeldenixSDK.ContentManager.OnContentThirdQuartile(this);

                    // fire track event for third quartile
                    FireTrackingEvent("thirdQuartile");

                    // iterate
                    trackingStep++;
                    
                    break;
            }

            // move audio
            UpdateAudio();
        }

        internal override void OnBecameVisible()
        {
            if (this.disposed) return;
            
            base.OnBecameVisible();

            // start playing
            if (videoPlayer != null && base.CanPlay())
            {
                // Playback starts only when base.CanPlay() also holds.
                videoPlayer.Play();
            }
        }

        internal override void OnBecameInvisible()
        {
            if (this.disposed) return;
            
            base.OnBecameInvisible();

            // stop playing
            if (videoPlayer != null && base.CanPlay())
            {
                // Pausing keeps the playback position, so quartile tracking continues from there
                // when the player plays again.
                videoPlayer.Pause();
            }
        }

        /// <summary>
        /// The click-through URL comes from the VAST MediaClickThrough if present, else from the
        /// response's clickUrl. Click tracking fires even when neither URL exists.
        /// </summary>
        internal override void Interact(BeldenixPlacement placement, Vector2 hitPoint)
        {
            // Ignored unless IsLoaded is set.
            if (this.disposed || !this.IsLoaded) return;
            
            BeldenixDebug.Log("Interact: " + placementId);
            if (!String.IsNullOrEmpty(vastData?.MediaClickThrough))
            {
                // The packed SKAdNetwork data from the response, if any, is passed along with the
                // URL to be opened.
                Beldenix.Core.Native.OpenUrl.Open(vastData.MediaClickThrough, adResponse.skAdNetwork?.Packed);
            }
            else if (!String.IsNullOrEmpty(adResponse?.clickUrl))
            {
                Beldenix.Core.Native.OpenUrl.Open(adResponse.clickUrl, adResponse.skAdNetwork?.Packed);
            }
            FireClickTracking();
        }

        private void FireClickTracking()
        {
            if (this.disposed) return;
            
            BeldenixDebug.Log("Fire click tracking event for placement id: " + placementId);
            // Only VAST ads have click tracking URLs. Direct video responses log the call and send
            // nothing.
            if (vastData != null && vastData.ClickTrackings != null)
            {
                foreach (string url in vastData.ClickTrackings)
                {
                    BeldenixDebug.Log(" - url: " + url);

                    // Each URL is passed through ParseUrl with MediaUrl and the current playback time (0
                    // without a player) before sending.
                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(url, vastData.MediaUrl,
                        this.videoPlayer != null ? this.videoPlayer.time : 0, null));
                }
            }
        }

        /// <summary>
        /// Called only from tracking step 0 in LateUpdate, so impressions are sent once per loaded
        /// video and not on each loop.
        /// </summary>
        private void FireImpression()
        {
            if (this.disposed) return;
            
            BeldenixDebug.Log("Fire vast impression event for placement id: " + placementId);
            if (vastData != null)
            {
                foreach (string url in vastData.Impressions)
                {
                    BeldenixDebug.Log(" - url: " + url);

                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(url, vastData.MediaUrl,
                        this.videoPlayer != null ? this.videoPlayer.time : 0, null));
                }
            }
        }

        private void FireTrackingEvent(string eventName)
        {
            if (this.disposed) return;
            
            BeldenixDebug.Log("Fire event '" + eventName + "' for placement id: " + placementId);
            // Event names missing from Trackings are skipped silently.
            if (vastData != null && vastData.Trackings.ContainsKey(eventName))
            {
                foreach (string url in vastData.Trackings[eventName])
                {
                    BeldenixDebug.Log("- url: " + url);

                    BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(url, vastData.MediaUrl,
                        this.videoPlayer != null ? this.videoPlayer.time : 0, null));
                }
            }
        }

        /// <summary>
        /// Runs at the end of every loop. Complete fires only when step 4 was reached through all
        /// quartiles, and the increment to 5 keeps later loops from firing it again.
        /// </summary>
        private void OnLoopPointReached(VideoPlayer player)
        {
            if (this.disposed) return;
            
            if (trackingStep == 4)
            {
                trackingStep++;

                BeldenixSDK.ContentManager.OnContentComplete(this);

                // fire track event for complete
                FireTrackingEvent("complete");
            }

            // run next video / start fresh again
            if (pendingReload)
            {
                // The flag is cleared before LoadMedia so a reload is not repeated at the next
                // loop point.
                pendingReload = false;
                LoadMedia();
            }
        }

        private void OnErrorReceived(VideoPlayer player, string message)
        {
            if (this.disposed) return;
            
            // Only "Player failed to load" errors report the Errors URLs. Other player errors are
            // ignored.
            if ((message != null) && (message.Contains("Player failed to load"))
                && (BeldenixSDK.HttpProvider != null)
                && (vastData != null)
                && (vastData.Errors != null))
            {
                BeldenixSDK.HttpProvider.EnqueueUrls(vastData.Errors.ToArray());
            }
        }

        /// <summary>
        /// Callbacks are detached before the player is destroyed, so loop and error handlers stop
        /// reaching this object. The cached file is deleted only in the branch where a player
        /// existed.
        /// </summary>
        internal override void Unload()
        {
            if (videoPlayer != null)
            {
                videoPlayer.loopPointReached -= OnLoopPointReached;
                videoPlayer.errorReceived -= OnErrorReceived;
                GameObject.Destroy(videoPlayer);
                videoPlayer = null;

                if (localVideoFileName != null)
                {
                    FileCaching.DeleteFileFromCache(localVideoFileName);
                    localVideoFileName = null;
                }
            }

            if (audioObject != null)
            {
                GameObject.Destroy(audioObject);
            }

            if (renderTexture != null)
            {
                // Release frees the texture's GPU memory right away. Destroy then removes the
                // Unity object itself.
                renderTexture.Release();
                GameObject.Destroy(renderTexture);
                renderTexture = null;
            }

            // Pairs with SetShownTexture(renderTexture) in LoadVideo.
            SetShownTexture(null);
            base.Unload();
        }

        internal override void Dispose()
        {
            // Unload runs first, while this object is still usable, and the base dispose runs
            // after it.
            this.Unload();
            base.Dispose();
        }

        /// <summary>
        /// Coroutine. disposed and videoPlayer are checked again after each yield, because the content
        /// can be disposed or unloaded while waiting.
        /// </summary>
        private IEnumerator LoadVideo(string assetUrl)
        {
            if (this.disposed) yield break;
            
            // Visibility state is reset whenever a new video load starts, including reloads after
            // a loop.
            this.ResetVisibility();

            if (String.IsNullOrEmpty(assetUrl))
            {
                BeldenixDebug.LogWarning("Response has no url for the Video Player");
                this.SetContentFailed();
                yield break;
            }

            if (videoPlayer == null)
            {
                BeldenixDebug.LogWarning("Video info loaded but no video player. Content has been disposed?");
                this.SetContentFailed();
                yield break;
            }

            // The previous cache file is kept until the new video is playing, and then deleted
            // below.
            String oldFilePath = localVideoFileName;

            // on Android the video is downloaded to a local file first
            if (isAndroid)
            {
                this.isDownloadingFile = true;

                String tempDir = FileCaching.GetCacheFolder();
                if (tempDir != null)
                {
                    String extension = Path.GetExtension(assetUrl);
                    // The name hashes the URL together with a random number and the current
                    // millisecond, and keeps the URL's extension, for example ".mp4". Repeated
                    // loads of the same URL therefore get distinct cache files.
                    String fileName = SdkUtils.Md5Hash(
                        assetUrl + "~" + UnityEngine.Random.Range(0.0f, 999999.9f) + "~"
                        + DateTime.UtcNow.Millisecond) +
                        (String.IsNullOrEmpty(extension) ? String.Empty : extension);
                    String filePath = Path.Combine(tempDir, fileName);
                    
                    // If AddFileToCache refuses the name, no local file is set and loading ends below.
                    if (FileCaching.AddFileToCache(fileName))
                    {
                        // allowed host check
                        if (!BeldenixSDK.IsAssetUrlAllowed(assetUrl))
                        {
                            BeldenixDebug.LogWarning("Video asset url not allowed: " + assetUrl);
                            localVideoFileName = null;
                            assetUrl = null;
                            this.SetContentFailed();
                            yield break;
                        }

                        // download file first
                        UnityWebRequest req = new UnityWebRequest(assetUrl);
                        req.method = UnityWebRequest.kHttpVerbGET;
                        DownloadHandlerFile dH = new DownloadHandlerFile(filePath);
                        // An aborted download removes its partial file, so the player never reads
                        // a truncated file.
                        dH.removeFileOnAbort = true;
                        req.downloadHandler = dH;

                        yield return req.SendWebRequest();

                        // Disposed while downloading: the request and handler are released and
                        // nothing else runs. The file stays registered in the cache.
                        if (this.disposed)
                        {
                            req.Dispose();
                            dH.Dispose();
                            yield break;
                        }

                        if (!req.isNetworkError && !req.isHttpError)
                        {
                            // downloaded without error
                            localVideoFileName = fileName;
                            // From here on, assetUrl points at the local file, so the player reads
                            // from disk instead of the network.
                            assetUrl = filePath;
                        }
                        else
                        {
                            // set to variant without local file
                            localVideoFileName = null;
                            assetUrl = null;

                            BeldenixDebug.LogWarning("Failed to download the actual video");
                            this.SetContentFailed();
                        }

                        req.Dispose();
                        dH.Dispose();
                    }
                    else
                    {
                        localVideoFileName = null;
                    }
                }
                else
                {
                    // set to variant without local file
                    localVideoFileName = null;
                }

                // Whenever no local file was set on Android, whether because of a failed download,
                // no cache folder or a refused name, loading stops here.
                if (localVideoFileName == null) yield break;
            }
            else
            {
                // set to variant without local file
                localVideoFileName = null;
            }

            if (videoPlayer == null)
            {
                BeldenixDebug.LogWarning("Failed to play video: video player was destroyed when loading. Content has been disposed?");
                this.SetContentFailed();
                yield break;
            }

            if (assetUrl == null)
            {
                BeldenixDebug.LogWarning("Failed to play video: invalid assetUrl");
                this.SetContentFailed();
                yield break;
            }

            // Reset before the new URL is assigned, so the next playing frame starts tracking
            // again at start and impression.
            trackingStep = 0;
            videoPlayer.url = assetUrl;
            // The wait has no timeout. It ends once playback has begun, for example through
            // OnBecameVisible, or when Unload sets videoPlayer to null.
            yield return new WaitUntil(() => videoPlayer == null || videoPlayer.isPlaying);

            // unset local cache flag
            this.isDownloadingFile = false;

            if (this.disposed) yield break;

            // remove old src
            if (oldFilePath != null)
            {
                // Deleted only after the new source is playing, so the previous file is not
                // removed while it may still be in use.
                FileCaching.DeleteFileFromCache(oldFilePath);
                oldFilePath = null;
            }

            if (videoPlayer != null)
            {
                // The texture is handed to the placements only after frames are playing, together
                // with the loaded status.
                this.SetShownTexture(this.renderTexture);

                // set loaded status
                this.SetContentLoaded(true);
            }
            else if (localVideoFileName != null) // if video gets removed in the meantime
            {
                // The player was destroyed during the wait, so the freshly downloaded file is
                // removed here.
                FileCaching.DeleteFileFromCache(localVideoFileName);
                localVideoFileName = null;
            }
        }

        /// <summary>
        /// Coroutine. Parses the VAST document, follows wrappers (their tracking is merged into the
        /// inline ad) up to retryLimit, then loads the media file.
        /// </summary>
        private IEnumerator LoadVast(string assetContent, BeldenixVast wrapper)
        {
            if (this.disposed) yield break;

            BeldenixVast vast = null;
            try
            {
                // A document that cannot be parsed throws, is logged, and ends as failed content
                // through the null check below.
                vast = new BeldenixVast(assetContent, adResponse.width, adResponse.height, CreativeType.VIDEO);
            }
            catch (Exception e)
            {
                BeldenixDebug.LogWarning("Invalid VAST document: " + e.Message);
            }

            if (vast == null)
            {
                this.SetContentFailed();
                yield break;
            }

            if (wrapper != null)
            {
                // The wrapper's tracking data is merged into the next document, so tracking from
                // every hop reaches the final inline ad.
                vast.MergeWith(wrapper);
            }

            if (vast.IsWrapper && !String.IsNullOrEmpty(vast.VastAdTagUri))
            {
                // Pre-increment: the check counts the hop about to be followed, so retryLimit hops
                // succeed and the next one fails.
                if (++retryCount > retryLimit)
                {
                    BeldenixDebug.LogWarning("Too many VAST wrappers");
                    this.SetContentFailed();
                    yield break;
                }

                // The using block disposes the request only after the nested LoadVast below has
                // run to completion, because that call is yielded inside the block.
                using (UnityWebRequest request = UnityWebRequest.Get(vast.VastAdTagUri))
                {
                    yield return request.SendWebRequest();

                    if (this.disposed) yield break;

                    if (request.isNetworkError || request.isHttpError)
                    {
                        BeldenixDebug.LogWarning("Failed to load VAST wrapper: " + request.error);
                        this.SetContentFailed();
                        yield break;
                    }

                    // Yielding the nested enumerator runs the next level to completion inside this
                    // coroutine, passing the current document as its wrapper.
                    yield return LoadVast(request.downloadHandler.text, vast);
                }
                yield break;
            }

            // Only an inline ad reaches this point, so vastData always holds the fully merged
            // document before its MediaUrl is loaded.
            vastData = vast;
            yield return LoadVideo(vast.MediaUrl);
        }
    }
}
