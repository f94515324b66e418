/*
 * Gathers impression records and hands them to ImpressionEvent subscribers from Update. Records
 * come from two sources: JSON messages from the native layer on Android and iOS devices, and JSON
 * bodies returned by tracking URL requests. URLs are queued through EnqueueUrl or EnqueueUrls and
 * later drained by FlushUrlQueue, which Update calls. When a request finishes, SendTrackingRequest
 * frees its in-flight slot and, for a JSON Content-Type, passes the body to
 * HandleTrackingResponse. HandleTrackingResponse adds the parsed record to the same pending list
 * that Update delivers from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix
{
    internal class ImpressionTracker : MonoBehaviour, Beldenix.Core.Native.INativeMessageHandler
    {
        /// <summary>
        /// Pending records in arrival order; HandleNativeMessage and HandleTrackingResponse append
        /// here, and Update removes from the front.
        /// </summary>
        private List<BeldenixImpressionData> impressionDataList = new List<BeldenixImpressionData>();
        private Action<BeldenixImpressionData> impressionEventCallback; // ImpressionEvent
        internal event Action<BeldenixImpressionData> ImpressionEvent
        {
            add
            { impressionEventCallback += value; }
            remove
            { impressionEventCallback -= value; }
        }
        /// <summary>
        /// Created in Awake, so Awake must run before any URL is enqueued.
        /// </summary>
        private Queue<string> urlQueue;
        /// <summary>
        /// Upper bound on tracking requests in flight at once; activeRequestCount rises when a
        /// request starts and falls when it completes.
        /// </summary>
        private int maxActiveRequests = 3;
        private int activeRequestCount;
        /// <summary>
        /// Seconds between flushes: 1 after the queue empties, 0 while a backlog remains so the
        /// next frame flushes again.
        /// </summary>
        private float flushInterval = 1f;
        private float lastFlushTime;
        /// <summary>
        /// Starts true so the very first Update flushes at once, whatever lastFlushTime holds.
        /// </summary>
        private bool flushPending = true;

        public void Awake()
        {
            urlQueue = new Queue<string>();
            // Native registration happens only in device builds on Android and iOS; elsewhere,
            // records come only from tracking responses.
            if (!Application.isEditor)
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.Android:
                    case RuntimePlatform.IPhonePlayer:
                        // Registers this object as the reusable handler for "Impression" messages;
                        // OnDestroy unregisters it on the same platforms.
                        Beldenix.Core.Native.DisposableMessageHandler.RegisterReusableCallback("Impression", 0, this);
                        break;
                    default:
                        break;
                }
            }
        }

        protected void OnDestroy()
        {
            if (!Application.isEditor)
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.Android:
                    case RuntimePlatform.IPhonePlayer:
                        Beldenix.Core.Native.DisposableMessageHandler.UnregisterReusableCallback(this);
                        break;
                    default:
                        break;
                }
            }
        }

        // Use this for initialization
        public void Start()
        {

        }

        // Update is called once per frame
        public void Update()
        {
            // Each pass removes one record, so a cap of twice the starting count drains everything
            // present at entry. Records that subscribers add while being notified are also
            // handled, up to the cap: with 3 at entry, at most 6 are delivered this frame.
            int remaining = impressionDataList.Count * 2;
            while (impressionDataList.Count > 0 && remaining > 0)
            {
                remaining--;
                // Taking index 0 delivers records oldest first.
                BeldenixImpressionData impressionData = impressionDataList[0];
                impressionDataList.RemoveAt(0);
                if (BeldenixDiagnosticLog.IsEnabled)
                {
                    BeldenixDiagnosticLog.Info("PLACEMENT", "IMPRESSION id=" + impressionData.placementId + " gameId=" + impressionData.gameId + " countryCode=" + impressionData.countryCode + " currency=" + impressionData.currency + " netRevenue=" + impressionData.netRevenue + " lineItemType=" + impressionData.lineItemType + " platform=" + impressionData.platform + " adFormat=" + (impressionData.adFormat != null ? impressionData.adFormat.GetId() : null));
                }
                Beldenix.Extensions.ActionExtensions.Notify(impressionEventCallback, impressionData);
            }
            // Example: if the queue emptied at time 10, the interval is 1 and the next flush waits
            // until 11; if a backlog remained, flushPending forces a flush next frame.
            bool shouldFlush = flushPending || Time.unscaledTime - lastFlushTime >= flushInterval;
            if (shouldFlush)
            {
                FlushUrlQueue();
                lastFlushTime = Time.unscaledTime;
                flushPending = false;
            }
        }

        private void FlushUrlQueue()
        {
            // Starts at most three requests per call, also bounded by the in-flight cap. Example:
            // with 5 queued and 1 active, the cap of 3 allows 2 starts, leaving 3 queued and
            // flushPending true.
            int remaining = 3;
            while (remaining > 0 && (activeRequestCount < maxActiveRequests && urlQueue.Count != 0))
            {
                remaining--;
                string url = urlQueue.Dequeue();
                activeRequestCount++;
                StartCoroutine(SendTrackingRequest(url));
            }
            bool queueEmpty = urlQueue.Count == 0;
            // A non-empty queue keeps flushing every frame until it drains; an empty one falls
            // back to a one-second check.
            flushInterval = queueEmpty ? 1f : 0f;
            flushPending = !queueEmpty;
        }

        /// <summary>
        /// Handles the native message.
        /// </summary>
        /// <param name="message">Message.</param>
        public void HandleNativeMessage(string message)
        {
            try
            {
                // Malformed JSON throws and is caught below, where only a warning is logged; a
                // null result is skipped.
                BeldenixRawImpressionData nativeImpressionData = JsonUtility.FromJson<BeldenixRawImpressionData>(message);
                if (nativeImpressionData != null)
                {
                    impressionDataList.Add(new BeldenixImpressionData(nativeImpressionData.placementId, nativeImpressionData.gameId, nativeImpressionData.countryCode, nativeImpressionData.currency, nativeImpressionData.netRevenue, nativeImpressionData.lineItemType, nativeImpressionData.platform, nativeImpressionData.adFormatId != null ? BeldenixAdFormat.GetAdFormat(nativeImpressionData.adFormatId) : null));
                }
            }
            catch
            {
                BeldenixDebug.LogWarning("Failed to handle raw impression data: " + message);
            }
        }

        /// <summary>
        /// Checks a Content-Type header. It accepts the exact type, ignoring case and surrounding
        /// spaces, or the part before the first ';', so "application/json; charset=utf-8" counts as
        /// JSON. A null or empty header gives false.
        /// </summary>
        private bool IsJson(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            if (value.ToLower().Trim() == "application/json")
            {
                return true;
            }
            if (value.IndexOf(';') != -1)
            {
                if (value.Substring(0, value.IndexOf(';')).Trim().ToLower() == "application/json")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// URLs are appended in array order; requests start on a later Update, not here.
        /// </summary>
        internal void EnqueueUrls(string[] urlArray)
        {
            foreach (string url in urlArray)
            {
                urlQueue.Enqueue(url);
            }
        }

        internal void EnqueueUrl(string url)
        {
            urlQueue.Enqueue(url);
        }

        /// <summary>
        /// Only bodies that begin with '{' are parsed; anything else is dropped, with a diagnostic
        /// note if diagnostics are on.
        /// </summary>
        internal void HandleTrackingResponse(string rawData)
        {
            bool isJsonObject = !string.IsNullOrEmpty(rawData) && rawData.StartsWith("{");
            if (!isJsonObject)
            {
                if (BeldenixDiagnosticLog.IsEnabled)
                {
                    BeldenixDiagnosticLog.Info("IMPRESSION", "IGNORE rawData=" + string.IsNullOrEmpty(rawData));
                    if (!string.IsNullOrEmpty(rawData))
                    {
                        BeldenixDiagnosticLog.Info("IMPRESSION", "IGNORE rawDataWithBrace=" + rawData.StartsWith("{"));
                    }
                }
                return;
            }
            try
            {
                ImpressionResponse impressionResponse = JsonUtility.FromJson<ImpressionResponse>(rawData);
                // A response without a data object is logged and dropped, so only complete records
                // reach the pending list.
                if (impressionResponse != null && impressionResponse.data != null)
                {
                    BeldenixImpressionData impressionData = new BeldenixImpressionData(impressionResponse.data.placementId, impressionResponse.data.gameId, impressionResponse.data.countryCode, impressionResponse.data.currency, impressionResponse.data.netRevenue, impressionResponse.data.lineItemType, impressionResponse.data.platform, impressionResponse.data.adFormatId != null ? BeldenixAdFormat.GetAdFormat(impressionResponse.data.adFormatId) : null);
                    if (BeldenixDiagnosticLog.IsEnabled)
                    {
                        BeldenixDiagnosticLog.Info("IMPRESSION", "add impression data id=" + impressionData.placementId + " gameId=" + impressionData.gameId + " countryCode=" + impressionData.countryCode + " currency=" + impressionData.currency + " netRevenue=" + impressionData.netRevenue + " lineItemType=" + impressionData.lineItemType + " platform=" + impressionData.platform + " adFormat=" + (impressionData.adFormat != null ? impressionData.adFormat.GetId() : null));
                    }
                    impressionDataList.Add(impressionData);
                }
                else
                {
                    if (BeldenixDiagnosticLog.IsEnabled)
                    {
                        BeldenixDiagnosticLog.Info("IMPRESSION", "INVALID TRACKING RESPONSE adTrackingResponseNotNull=" + (impressionResponse != null));
                        if (impressionResponse != null)
                        {
                            BeldenixDiagnosticLog.Info("IMPRESSION", "INVALID TRACKING RESPONSE dataNotNull=" + (impressionResponse.data != null));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (BeldenixDiagnosticLog.IsEnabled)
                {
                    BeldenixDiagnosticLog.Info("IMPRESSION", "ERROR Exception=" + (e != null ? e.Message : "Null"));
                }
                BeldenixDebug.LogWarning("Failed to handle raw impression data: " + rawData);
            }
        }

        IEnumerator SendTrackingRequest(string url)
        {
            // A JSON answer may carry impression data; any other body is discarded. Using disposes
            // the request once it completes.
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                yield return www.SendWebRequest();
                // The slot is freed as soon as the request completes, whatever its outcome, so the
                // next flush can start another request.
                activeRequestCount--;
                // When no Content-Type header comes back, IsJson gets no usable value and returns
                // false, and the body is ignored.
                if (IsJson(www.GetResponseHeader("Content-Type")))
                {
                    HandleTrackingResponse(www.downloadHandler.text);
                }
            }
        }
    }
}
