using System.Collections.Generic;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Base of every ad content. It asks the server for an ad for its placement and format, keeps
    /// the answer in adResponse and lets the subclass load it; the subclass reports the result through
    /// SetContentLoaded or SetContentFailed and hands its texture to the placements through SetShownTexture.
    /// </summary>
    public abstract class BeldenixAdContent
    {
        private static int nextId = 1;

        /// <summary>
        /// Seconds a request may take before timeout() is called, and seconds before a content
        /// that failed or had no ad asks again.
        /// </summary>
        internal const float LoadTimeout = 30f;
        internal const float RetryDelay = 10f;

        internal string placementId;
        internal BeldenixAdFormat adFormat;
        internal int adChannelNumber;
        // The last load failed or had no ad.
        internal bool lastLoadFailed;
        internal List<BeldenixPlacement> placements = new List<BeldenixPlacement>();
        // Visibility stats of the content as a whole, fed by its placements' observers.
        internal PlacementObserver<BeldenixAdContent> placementFields;
        // At least one placement showing this content is visible.
        internal bool isVisible;
        // Lifetime in seconds of a loaded ad whose response gives no refreshInterval; 0 keeps it.
        internal float defaultLifetime;
        internal BeldenixAdResponse adResponse;
        internal bool enabled = true;
        internal bool disposed;
        // The running load timed out.
        internal bool timedOut;
        internal bool shouldShow;
        // A load is running.
        internal bool isLoading;
        internal bool isPooled;
        internal bool allowOverride = true;
        internal float priority;
        internal int mainUseCount;
        internal string logId;

        internal Texture shownTexture;
        internal float loadStartTime = -1f;
        private bool loadRequested = true;
        private bool noAd;
        private float loadedTime;
        private float failedTime;
        private bool forceRedraw;

        internal BeldenixAdContent(string placementId, string adFormatId, int adChannelNumber, bool isPoolAdContent)
        {
            this.placementId = placementId;
            adFormat = BeldenixAdFormat.GetAdFormat(adFormatId);
            this.adChannelNumber = adChannelNumber;
            isPooled = isPoolAdContent;
            logId = "#" + nextId++;
        }

        /// <summary>
        /// The loaded ad has outlived its refreshInterval (or defaultLifetime) and is asked for again.
        /// </summary>
        internal bool IsExpired { get; private set; }

        /// <summary>
        /// An ad is loaded and ready to show.
        /// </summary>
        internal bool IsLoaded { get; private set; }

        internal BeldenixAdContentInfo Info()
        {
            return new BeldenixAdContentInfo(adFormat, adChannelNumber, adResponse != null ? adResponse.lineItemType : null);
        }

        /// <summary>
        /// True when a new request is due: at first, after RequestLoad, when expired, or RetryDelay after a
        /// failure. CanLoad still decides whether it starts.
        /// </summary>
        internal bool NeedsLoad()
        {
            return !disposed && !isLoading && (loadRequested || IsExpired || (lastLoadFailed && Time.unscaledTime - failedTime >= RetryDelay));
        }

        internal void RequestLoad()
        {
            loadRequested = true;
        }

        internal virtual bool CanLoad()
        {
            return !disposed && !isLoading;
        }

        internal virtual bool IsAffectedByMaxActiveAdContents()
        {
            return true;
        }

        internal virtual void OnStartLoad()
        {
            isLoading = true;
            timedOut = false;
            loadRequested = false;
            loadStartTime = Time.unscaledTime;
            BeldenixSDK.ContentManager.OnAdRequest(this);
        }

        /// <summary>
        /// Answer of the ad request: HTTP 204 is no ad, a transport or HTTP error fails, otherwise
        /// the response is kept in adResponse and the subclass loads it.
        /// </summary>
        internal void OnAdResponse(string error, long responseCode, string body)
        {
            if (disposed)
            {
                return;
            }

            if (error == null && responseCode == BeldenixSDK.HTTP_STATUS_NO_CONTENT)
            {
                noAd = true;
                SetContentFailed();
                return;
            }

            BeldenixAdResponse response = null;
            if (error == null)
            {
                try
                {
                    response = JsonUtility.FromJson<BeldenixAdResponse>(body);
                }
                catch (System.Exception e)
                {
                    error = e.Message;
                }
            }

            if (response == null || !string.IsNullOrEmpty(response.error))
            {
                BeldenixDebug.LogWarning("Ad request failed for placement id: " + placementId + " (" + (error ?? response?.error) + ")");
                SetContentFailed();
                return;
            }

            adResponse = response;
            LoadContent();
        }

        internal virtual void LoadContent()
        {
            lastLoadFailed = false;
        }

        internal virtual void timeout()
        {
            SetContentFailed();
        }

        internal void SetContentLoaded(bool notify)
        {
            if (disposed)
            {
                return;
            }

            isLoading = false;
            lastLoadFailed = false;
            IsExpired = false;
            IsLoaded = true;
            loadedTime = Time.unscaledTime;
            // The pool re-evaluates its priorities, which depend on IsLoaded.
            BeldenixPlacement.PoolSyncNeeded = true;

            if (placementFields != null)
            {
                placementFields.StartReceivingStats();
            }

            if (notify)
            {
                if (adResponse.trackingLoadedUrls != null)
                {
                    BeldenixSDK.HttpProvider.EnqueueUrls(adResponse.trackingLoadedUrls.ToArray());
                }
                BeldenixSDK.ContentManager.OnContentLoaded(this);
            }
        }

        /// <summary>
        /// Ends the running load as failed, or as no ad after an HTTP 204. A content that still
        /// shows an earlier ad keeps it.
        /// </summary>
        internal virtual void SetContentFailed()
        {
            if (disposed)
            {
                return;
            }

            isLoading = false;
            lastLoadFailed = true;
            failedTime = Time.unscaledTime;
            BeldenixSDK.ContentManager.OnContentFailed(this, noAd);
            noAd = false;
        }

        internal void SetContentBecameInvalid()
        {
            IsLoaded = false;
            SetShownTexture(null);
            loadRequested = true;
        }

        internal virtual void UpdateExpiredStatus()
        {
            if (IsLoaded && !IsExpired && !isLoading)
            {
                float lifetime = adResponse != null && adResponse.refreshInterval > 0 ? adResponse.refreshInterval : defaultLifetime;
                if (lifetime > 0f && Time.unscaledTime - loadedTime >= lifetime)
                {
                    IsExpired = true;
                }
            }
        }

        /// <summary>
        /// Follows the visibility of the placements showing this content and calls
        /// OnBecameVisible or OnBecameInvisible on a change.
        /// </summary>
        internal virtual void Update()
        {
            bool visible = false;
            foreach (BeldenixPlacement placement in placements)
            {
                PlacementObserver<BeldenixPlacement> observer = placement != null && BeldenixSDK.AdBreaks != null ? BeldenixSDK.AdBreaks.GetPlacementObserver(placement) : null;
                if (observer != null && observer.IsValidToTraking())
                {
                    visible = true;
                }
            }

            if (visible != isVisible)
            {
                isVisible = visible;
                if (visible)
                {
                    OnBecameVisible();
                }
                else
                {
                    OnBecameInvisible();
                }
            }
        }

        internal virtual void LateUpdate()
        {
        }

        internal virtual void OnBecameVisible()
        {
            forceRedraw = true;
        }

        internal virtual void OnBecameInvisible()
        {
        }

        internal virtual void OnViewable()
        {
        }

        internal virtual void CreateVisibilityStats()
        {
            placementFields = new PlacementObserver<BeldenixAdContent>(this);
            placementFields.ProgressStartEvent += BeldenixSDK.AdBreaks.OnAdContentProgressStart;
            placementFields.ProgressEndEvent += BeldenixSDK.AdBreaks.OnAdContentProgressEnd;
        }

        internal virtual void Interact(BeldenixPlacement placement, Vector2 hitPoint)
        {
            BeldenixDebug.Log("Interact: " + placementId);
        }

        internal virtual bool CanFireTrackingClickedUrlsOnClick()
        {
            return true;
        }

        internal virtual void Unload()
        {
            IsLoaded = false;
            IsExpired = false;
            isLoading = false;
        }

        internal virtual void Dispose()
        {
            disposed = true;
            placements.Clear();
        }

        /// <summary>
        /// Shown on a placement at all.
        /// </summary>
        internal bool IsShown()
        {
            return placements.Count > 0;
        }

        /// <summary>
        /// True once after the content became visible, so a web view redraws then.
        /// </summary>
        internal bool ConsumeForceRedraw()
        {
            bool force = forceRedraw;
            forceRedraw = false;
            return force;
        }

        /// <summary>
        /// Distance from position to the nearest placement showing this content; infinite when
        /// none does.
        /// </summary>
        internal float GetNearestPlacementDistance(Vector3 position)
        {
            float distance = float.PositiveInfinity;
            foreach (BeldenixPlacement placement in placements)
            {
                if (placement != null)
                {
                    distance = Mathf.Min(distance, Vector3.Distance(position, placement.transform.position));
                }
            }
            return distance;
        }

        /// <summary>
        /// Playback may start: there is a response and the content is wanted and not disposed.
        /// </summary>
        internal bool CanPlay()
        {
            return adResponse != null && enabled && !disposed;
        }

        /// <summary>
        /// Forgets the visibility state, so a visible content gets OnBecameVisible again on its next
        /// Update (a player that was not ready then can start).
        /// </summary>
        internal void ResetVisibility()
        {
            isVisible = false;
        }

        internal int GetPlacementCount()
        {
            return placements.Count;
        }

        internal void SetShownTexture(Texture texture)
        {
            shownTexture = texture;
        }
    }
}
