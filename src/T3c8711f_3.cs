using System.Collections.Generic;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Base of every ad content. It asks the server for an ad for its placement and format, keeps
    /// the answer in F58 and lets the subclass load it; the subclass reports the result through
    /// SetContentLoaded or SetContentFailed and hands its texture to the placements through M50.
    /// </summary>
    public abstract class T3c8711f_3
    {
        private static int nextId = 1;

        /// <summary>
        /// Seconds a request may take before timeout() is called, and seconds before a content
        /// that failed or had no ad asks again.
        /// </summary>
        internal const float LoadTimeout = 30f;
        internal const float RetryDelay = 10f;

        internal string F45;
        internal BeldenixAdFormat F46;
        internal int adChannelNumber;
        // The last load failed or had no ad.
        internal bool F49;
        internal List<BeldenixPlacement> F50 = new List<BeldenixPlacement>();
        // Visibility stats of the content as a whole, fed by its placements' observers.
        internal PlacementObserver<T3c8711f_3> placementFields;
        // At least one placement showing this content is visible.
        internal bool F53;
        // Lifetime in seconds of a loaded ad whose response gives no refreshInterval; 0 keeps it.
        internal float F55;
        internal BeldenixAdResponse F58;
        internal bool F64 = true;
        internal bool F65;
        // The running load timed out.
        internal bool F66;
        internal bool F67;
        // A load is running.
        internal bool F68;
        internal bool F69;
        internal bool F70 = true;
        internal float F71;
        internal int F72;
        internal string F73;

        internal Texture shownTexture;
        internal float loadStartTime = -1f;
        private bool loadRequested = true;
        private bool noAd;
        private float loadedTime;
        private float failedTime;
        private bool forceRedraw;

        internal T3c8711f_3(string placementId, string adFormatId, int adChannelNumber, bool isPoolAdContent)
        {
            F45 = placementId;
            F46 = BeldenixAdFormat.GetAdFormat(adFormatId);
            this.adChannelNumber = adChannelNumber;
            F69 = isPoolAdContent;
            F73 = "#" + nextId++;
        }

        /// <summary>
        /// The loaded ad has outlived its refreshInterval (or F55) and is asked for again.
        /// </summary>
        internal bool P4 { get; private set; }

        /// <summary>
        /// An ad is loaded and ready to show.
        /// </summary>
        internal bool P5 { get; private set; }

        internal BeldenixAdContentInfo Info()
        {
            return new BeldenixAdContentInfo(F46, adChannelNumber, F58 != null ? F58.lineItemType : null);
        }

        /// <summary>
        /// True when a new request is due: at first, after M98, when expired, or RetryDelay after a
        /// failure. CanLoad still decides whether it starts.
        /// </summary>
        internal bool NeedsLoad()
        {
            return !F65 && !F68 && (loadRequested || P4 || (F49 && Time.unscaledTime - failedTime >= RetryDelay));
        }

        internal void RequestLoad()
        {
            loadRequested = true;
        }

        internal virtual bool CanLoad()
        {
            return !F65 && !F68;
        }

        internal virtual bool IsAffectedByMaxActiveAdContents()
        {
            return true;
        }

        internal virtual void OnStartLoad()
        {
            F68 = true;
            F66 = false;
            loadRequested = false;
            loadStartTime = Time.unscaledTime;
            BeldenixSDK.Placements.OnAdRequest(this);
        }

        /// <summary>
        /// Answer of the ad request: HTTP 204 is no ad, a transport or HTTP error fails, otherwise
        /// the response is kept in F58 and the subclass loads it.
        /// </summary>
        internal void OnAdResponse(string error, long responseCode, string body)
        {
            if (F65)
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
                BeldenixDebug.LogWarning("Ad request failed for placement id: " + F45 + " (" + (error ?? response?.error) + ")");
                SetContentFailed();
                return;
            }

            F58 = response;
            LoadContent();
        }

        internal virtual void LoadContent()
        {
            F49 = false;
        }

        internal virtual void timeout()
        {
            SetContentFailed();
        }

        internal void SetContentLoaded(bool notify)
        {
            if (F65)
            {
                return;
            }

            F68 = false;
            F49 = false;
            P4 = false;
            P5 = true;
            loadedTime = Time.unscaledTime;
            // The pool re-evaluates its priorities, which depend on P5.
            BeldenixPlacement.F296 = true;

            if (placementFields != null)
            {
                placementFields.StartReceivingStats();
            }

            if (notify)
            {
                if (F58.trackingLoadedUrls != null)
                {
                    BeldenixSDK.HttpProvider.EnqueueUrls(F58.trackingLoadedUrls.ToArray());
                }
                BeldenixSDK.Placements.OnContentLoaded(this);
            }
        }

        /// <summary>
        /// Ends the running load as failed, or as no ad after an HTTP 204. A content that still
        /// shows an earlier ad keeps it.
        /// </summary>
        internal virtual void SetContentFailed()
        {
            if (F65)
            {
                return;
            }

            F68 = false;
            F49 = true;
            failedTime = Time.unscaledTime;
            BeldenixSDK.Placements.OnContentFailed(this, noAd);
            noAd = false;
        }

        internal void SetContentBecameInvalid()
        {
            P5 = false;
            M50(null);
            loadRequested = true;
        }

        internal virtual void UpdateExpiredStatus()
        {
            if (P5 && !P4 && !F68)
            {
                float lifetime = F58 != null && F58.refreshInterval > 0 ? F58.refreshInterval : F55;
                if (lifetime > 0f && Time.unscaledTime - loadedTime >= lifetime)
                {
                    P4 = true;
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
            foreach (BeldenixPlacement placement in F50)
            {
                PlacementObserver<BeldenixPlacement> observer = placement != null && BeldenixSDK.AdBreaks != null ? BeldenixSDK.AdBreaks.GetPlacementObserver(placement) : null;
                if (observer != null && observer.IsValidToTraking())
                {
                    visible = true;
                }
            }

            if (visible != F53)
            {
                F53 = visible;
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
            placementFields = new PlacementObserver<T3c8711f_3>(this);
            placementFields.ProgressStartEvent += BeldenixSDK.AdBreaks.OnAdContentProgressStart;
            placementFields.ProgressEndEvent += BeldenixSDK.AdBreaks.OnAdContentProgressEnd;
        }

        internal virtual void Interact(BeldenixPlacement placement, Vector2 hitPoint)
        {
            BeldenixDebug.Log("Interact: " + F45);
        }

        internal virtual bool CanFireTrackingClickedUrlsOnClick()
        {
            return true;
        }

        internal virtual void Unload()
        {
            P5 = false;
            P4 = false;
            F68 = false;
        }

        internal virtual void Dispose()
        {
            F65 = true;
            F50.Clear();
        }

        /// <summary>
        /// Shown on a placement at all.
        /// </summary>
        internal bool M40()
        {
            return F50.Count > 0;
        }

        /// <summary>
        /// True once after the content became visible, so a web view redraws then.
        /// </summary>
        internal bool M41()
        {
            bool force = forceRedraw;
            forceRedraw = false;
            return force;
        }

        /// <summary>
        /// Distance from position to the nearest placement showing this content; infinite when
        /// none does.
        /// </summary>
        internal float M44(Vector3 position)
        {
            float distance = float.PositiveInfinity;
            foreach (BeldenixPlacement placement in F50)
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
        internal bool M46()
        {
            return F58 != null && F64 && !F65;
        }

        /// <summary>
        /// Forgets the visibility state, so a visible content gets OnBecameVisible again on its next
        /// Update (a player that was not ready then can start).
        /// </summary>
        internal void M48()
        {
            F53 = false;
        }

        internal int M49()
        {
            return F50.Count;
        }

        internal void M50(Texture texture)
        {
            shownTexture = texture;
        }
    }
}
