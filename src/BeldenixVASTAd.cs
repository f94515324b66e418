using System;
using System.Collections;

using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix
{
    /// <summary>
    /// Resolves the media URL of a VAST ad asset. The VAST in the asset's response is parsed with
    /// BeldenixVast, wrappers are followed, and the asset's tracking is filled from the result.
    /// The callback gets the media URL, or null on failure, always on a later frame than the
    /// constructor.
    /// </summary>
    internal sealed class BeldenixVASTAd
    {
        /// <summary>
        /// How many wrappers are followed before the chain is given up.
        /// </summary>
        private const int MAX_WRAPPER_DEPTH = 5;

        internal BeldenixAdAsset _asset;
        internal Action<string> _callback;

        /// <summary>
        /// The inline VAST, merged with the tracking of every wrapper that led to it. Set only
        /// when the media URL is found.
        /// </summary>
        internal BeldenixVast vastAdData;

        internal BeldenixVASTAd(BeldenixAdAsset asset, Action<string> callback)
        {
            _asset = asset;
            _callback = callback;
            BeldenixSDK.Instance.StartCoroutine(Resolve(asset._adResponse.assetContent));
        }

        private IEnumerator Resolve(string assetContent)
        {
            // StartCoroutine runs a coroutine up to its first yield at once, so this wait keeps
            // the callback out of the constructor.
            yield return null;

            string content = assetContent;
            BeldenixVast wrapper = null;

            for (int depth = 0; ; depth++)
            {
                BeldenixVast vast = Parse(content);
                if (vast == null)
                {
                    SendCallback(null);
                    yield break;
                }

                // The wrapper's impressions, errors and trackings are added to this document's;
                // media and duration stay this document's own.
                if (wrapper != null)
                {
                    vast.MergeWith(wrapper);
                }

                if (!vast.IsWrapper)
                {
                    if (string.IsNullOrEmpty(vast.MediaUrl))
                    {
                        BeldenixDebug.LogWarning("VAST has no suitable media file");
                        SendCallback(null);
                    }
                    else
                    {
                        Complete(vast);
                    }
                    yield break;
                }

                if (depth >= MAX_WRAPPER_DEPTH || string.IsNullOrEmpty(vast.VastAdTagUri))
                {
                    BeldenixDebug.LogWarning("VAST wrapper chain not followed: depth " + depth + ", uri: " + vast.VastAdTagUri);
                    SendCallback(null);
                    yield break;
                }

                string url = BeldenixVast.ParseUrl(vast.VastAdTagUri);
                BeldenixDebug.Log("Following VAST wrapper: " + url);

                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    request.timeout = BeldenixSDK.API_TIMEOUT_S;

                    yield return request.SendWebRequest();

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        BeldenixDebug.LogWarning("VAST wrapper request failed: " + request.error);
                        SendCallback(null);
                        yield break;
                    }

                    content = request.downloadHandler.text;
                }

                wrapper = vast;
            }
        }

        /// <summary>
        /// A video asset is parsed for its video media, any other for an image, which a VAST
        /// linear does not carry. Returns null when the VAST does not parse.
        /// </summary>
        private BeldenixVast Parse(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                BeldenixDebug.LogWarning("Empty VAST");
                return null;
            }

            try
            {
                CreativeType mediaType = _asset.IsVideoAsset() ? CreativeType.VIDEO : CreativeType.IMAGE;
                return new BeldenixVast(content, _asset.AdFormatWidth, _asset.AdFormatHeight, mediaType);
            }
            catch (Exception e)
            {
                BeldenixDebug.LogWarning("Failed to parse VAST: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Fills the asset's tracking from the VAST, so that its click, impression and event
        /// tracking sends the VAST's URLs, then reports the media URL.
        /// </summary>
        private void Complete(BeldenixVast vast)
        {
            vastAdData = vast;

            SafeToMeasure safeToMeasure = new SafeToMeasure();
            safeToMeasure.assetUrl = vast.MediaUrl;
            safeToMeasure.nativeClickThroughUrl = vast.MediaClickThrough;
            safeToMeasure.clickTrackingUrls = vast.ClickTrackings;
            safeToMeasure.impressionMeasurementUrls = vast.Impressions;
            safeToMeasure.trackingUrls = vast.Trackings;
            _asset._safeToMeasure = safeToMeasure;

            SendCallback(vast.MediaUrl);
        }

        private void SendCallback(string mediaUrl)
        {
            if (_callback != null)
            {
                _callback(mediaUrl);
            }
        }
    }
}
