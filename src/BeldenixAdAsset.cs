using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Beldenix.Core.Native;
using Beldenix.Extensions;
using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix {
  public class BeldenixAdAsset {
    [SkipRename]
    public enum AdFormat {
      Video4x3 = 1,
      Video16x9 = 2,
      Banner300x250 = 3,
      Banner728x90 = 4,
      Banner160x600 = 5,
      Banner300x600 = 6,
      Banner970x250 = 7,
      Banner320x50 = 8,
      Banner320x320 = 9
    }

    [SkipRename]
    public enum AdFormatOverride {
      VideoMedia = 1,
      ImageMedia = 2
    }

    [SkipRename]
    public enum StorageKind {
      Disk = 1,
      Memory = 2
    }

    [SkipRename]
    public enum Status {
      // A new asset starts in None, which is also Start: AssetUpdate sends its ad request from here.
      None = 0,
      Start = None,
      AdRequest = 1,
      AdRequestSuccess = 2,
      ResolveAssetUrl = 3,
      AssetUrlResolved = 4,
      DownloadAsset = 5,
      AssetReady = 6,
      AdRequestFailed = -1,
      DownloadFailed = -2,
      InvalidAsset = -3,
      NoAd = -4,
      Cancelled = -5
    }

    private static int gId = 1;

    [SkipRename]
    public event Action<Status> StatusChangeEvent;

    internal Status _status;
    internal AdFormat _adFormat;
    internal AdFormatOverride[] _adFormatOverrides;
    internal string _adFormatId;
    internal bool _requested;
    internal StorageKind _storage;
    internal bool _clickable;
    internal int _id;
    internal BeldenixAdResponse _adResponse;
    internal string _assetUrl;
    internal float _downloadProgress;
    internal AssetDownloader.DownloadRequest _downloadRequest;
    internal AssetUrlResolver _resolveRequest;
    internal SafeToMeasure _safeToMeasure;
    internal string _filePath;
    internal float _videoDuration;
    internal float _videoPosition;
    internal float _lastVideoPosition;
    internal bool _trackedStart;
    internal bool _trackedFirstQuartile;
    internal bool _trackedMidpoint;
    internal bool _trackedThirdQuartile;
    internal bool _trackedComplete;
    internal bool _trackedImpression;
    internal bool _trackedVisibleSent;
    internal bool _trackedViewable;
    internal string _assetFilepath;
    internal byte[] _assetData;
    internal BeldenixDownloader.DownloadResult assetDownloadResult;
    internal BeldenixVASTAd vastAd;
    internal BeldenixVast vastAdData;
    // Set by RemoveAdAsset; a download that ends after it leaves the asset DownloadFailed.
    internal bool destroy;
    // Only exactly -1 keeps a ready asset hidden; the default shows it.
    internal float displayDuration = 0f;

    internal List<Status> pending = new List<Status>();
    internal float lastClick = -1;
    internal float visibleSince = -1;

    internal BeldenixAdAsset(AdFormat adFormat, AdFormatOverride[] adFormatOverrides, StorageKind storage,
      bool clickable) {
      _id = gId++;
      _status = Status.None;
      _adFormat = adFormat;
      _storage = storage;
      _clickable = clickable;
      _adFormatOverrides = adFormatOverrides;
      switch (adFormat) {
        case AdFormat.Video4x3:
          _adFormatId = "ckbqmhu0a000001jr82qeei3p";
          break;
        case AdFormat.Video16x9:
          _adFormatId = "ckbqmjwo5000101jrg1y2a3hf";
          break;
        case AdFormat.Banner300x250:
          _adFormatId = "ckbqmk7h6000201jr92i1ctos";
          break;
        case AdFormat.Banner728x90:
          _adFormatId = "ckbqmku3l000301jr73tu1vt0";
          break;
        case AdFormat.Banner160x600:
          _adFormatId = "ckbqml4d0000501jr6dwz5jd2";
          break;
        case AdFormat.Banner300x600:
          _adFormatId = "ckbqmlcmy000601jr9h1rgjdq";
          break;
        case AdFormat.Banner970x250:
          _adFormatId = "ckbqmljmx000701jrbmild9ld";
          break;
        case AdFormat.Banner320x50:
          _adFormatId = "ckbqmlskk000801jr03hv3bfq";
          break;
        case AdFormat.Banner320x320:
          _adFormatId = "ckbqmm09f000901jrhudc8dij";
          break;
      }
    }

    /// <summary>
    /// Gets the ad format's width.
    /// </summary>
    public float AdFormatWidth => BeldenixAdFormat.GetAdFormat(_adFormatId).GetWidth();

    /// <summary>
    /// Gets the ad format's height.
    /// </summary>
    public float AdFormatHeight => BeldenixAdFormat.GetAdFormat(_adFormatId).GetHeight();

    /// <summary>
    /// Gets the video duration.
    /// </summary>
    public float VideoDuration => _videoDuration;

    /// <summary>
    /// Gets the asset's file path.
    /// </summary>
    public string FilePath => _filePath;

    /// <summary>
    /// Gets the asset's relative file path.
    /// </summary>
    public string RelativeFilePath => _assetFilepath;

    /// <summary>
    /// Gets the asset's storage kind.
    /// </summary>
    public StorageKind Storage {
      get { return _storage; }
    }

    /// <summary>
    /// Gets the asset's data.
    /// </summary>
    public byte[] Data => _assetData;

    public void EmitClick() {
      if (!_clickable) {
        return;
      }

      // Check that the status is ready, if not, throw an exception
      if (!IsReady()) {
        throw new Exception("Cannot call EmitClick() with status: " + _status);
      }

      if (lastClick != -1 && Time.unscaledTime - lastClick < 5f) {
        // Debounce double clicks
        return;
      }

      lastClick = Time.unscaledTime;

      // Open native URL if not empty, otherwise the click URL.
      if (!string.IsNullOrEmpty(_safeToMeasure?.nativeClickThroughUrl)) {
        OpenUrl.Open(_safeToMeasure.nativeClickThroughUrl, _adResponse.skAdNetwork?.Packed);
      } else if (!string.IsNullOrEmpty(_adResponse?.clickUrl)) {
        OpenUrl.Open(_adResponse.clickUrl, _adResponse.skAdNetwork?.Packed);
      }

      // Send click-through tracking request
      EmitClickTrackingRequests();

      // Send tracking clicked urls
      if (_adResponse?.trackingClickedUrls != null) {
        BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingClickedUrls.ToArray());
      }
    }

    public void SetVideoPlaybackInfo(bool playing, float position) {
      // Check if status is ready, if not, throw an exception
      if (!IsReady()) {
        throw new Exception("Cannot call SetVideoPlaybackInfo() with status: " + _status);
      }

      if (!IsVideo()) return;
      _videoPosition = position;

      var duration = _videoDuration;
      if (playing && !_trackedStart) {
        TrackStart();
      }

      if (duration > 0) {
        var posPercent = position / duration;
        if (posPercent >= 0.25 && posPercent < 0.5) {
          if (!_trackedFirstQuartile) TrackFirstQuartile();
        } else if (posPercent >= 0.5 && posPercent < 0.75) {
          if (!_trackedMidpoint) TrackMidPoint();
        } else if (posPercent >= 0.75) {
          if (!_trackedThirdQuartile) TrackThirdQuartile();

          // Track video completion when playback is within 0.05 seconds of the end.
          if (!_trackedComplete && position >= duration - 0.05) {
            TrackVideoComplete();
          }
        }
      }
    }

    public void SetVisible(bool visible) {
      // Check if status is ready, if not, throw an exception
      if (!IsReady()) {
        throw new Exception("Cannot call SetVisible() with status: " + _status);
      }

      // Track when asset becomes visible, then viewable once it stays visible long enough
      if (visible) {
        if (!_trackedVisibleSent) {
          _trackedVisibleSent = true;
          if (_adResponse?.trackingVisibleUrls != null)
            BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingVisibleUrls.ToArray());
          TrackingEvent("visible");
        }

        if (visibleSince == -1) {
          visibleSince = Time.unscaledTime;
        } else {
          if (!_trackedViewable) {
            var viewableThreshold = IsVideo() ? 2f : 1f; // in secs

            if (Time.unscaledTime - visibleSince >= viewableThreshold) {
              _trackedViewable = true;
              if (_adResponse?.trackingViewableUrls != null) {
                BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingViewableUrls.ToArray());
              }

              TrackingEvent("viewable");
            }
          }
        }
      } else {
        visibleSince = -1;
      }
    }

    public bool IsVideo() {
      return _adResponse != null &&
             (_adResponse.mediaType == "vast" || _adResponse.mediaType == "vast_video" ||
              _adResponse.mediaType == "video");
    }

    public bool IsVideoAsset() {
      return _adFormat == AdFormat.Video16x9 || _adFormat == AdFormat.Video4x3 ||
             (_adFormatOverrides != null &&
              _adFormatOverrides.Contains(AdFormatOverride.VideoMedia));
    }

    public bool IsReady() {
      return _status == Status.AssetReady;
    }

    #region TRACKING

    private void EmitClickTrackingRequests() {
      if (_safeToMeasure != null && _safeToMeasure.clickTrackingUrls != null) {
        foreach (var trackingUrl in _safeToMeasure.clickTrackingUrls) {
          BeldenixDebug.Log(" - url: " + trackingUrl);
          BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackingUrl,
            _safeToMeasure.assetUrl, _videoPosition, null));
        }
      }
    }

    private void EmitImpressionMeasurementRequests() {
      if (_safeToMeasure != null) {
        foreach (var trackingUrl in _safeToMeasure.impressionMeasurementUrls) {
          BeldenixDebug.Log(" - url: " + trackingUrl);
          BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackingUrl,
            _safeToMeasure.assetUrl, _videoPosition, null));
        }
      }
    }

    private void TrackStart() {
      if (_trackedStart || !IsVideo()) return;
      _trackedStart = true;
      EmitImpressionMeasurementRequests();
      if (_adResponse?.trackingLoadedUrls != null)
        BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingLoadedUrls.ToArray());
      if (_adResponse?.trackingStartUrls != null)
        BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingStartUrls.ToArray());
      TrackingEvent("start");
    }

    private void TrackFirstQuartile() {
      if (_trackedFirstQuartile || !IsVideo()) return;
      _trackedFirstQuartile = true;
      if (_adResponse?.trackingFirstQuartileUrls != null)
        BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingFirstQuartileUrls.ToArray());
      TrackingEvent("firstQuartile");
    }

    private void TrackMidPoint() {
      if (_trackedMidpoint || !IsVideo()) return;
      _trackedMidpoint = true;
      if (_adResponse?.trackingMidPointUrls != null)
        BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingMidPointUrls.ToArray());
      TrackingEvent("midpoint");
    }

    private void TrackThirdQuartile() {
      if (_trackedThirdQuartile || !IsVideo()) return;
      _trackedThirdQuartile = true;
      if (_adResponse?.trackingThirdQuartileUrls != null)
        BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingThirdQuartileUrls.ToArray());
      TrackingEvent("thirdQuartile");
    }

    private void TrackVideoComplete() {
      if (_trackedComplete || !IsVideo()) return;
      _trackedComplete = true;
      if (_adResponse?.trackingCompleteUrls != null)
        BeldenixSDK.HttpProvider.EnqueueUrls(_adResponse.trackingCompleteUrls.ToArray());
      TrackingEvent("complete");
    }

    private void TrackingEvent(string eventName) {
      if (_safeToMeasure != null && _safeToMeasure.trackingUrls.ContainsKey(eventName)) {
        foreach (var trackingUrl in _safeToMeasure.trackingUrls[eventName]) {
          BeldenixDebug.Log(" - url: " + trackingUrl);
          BeldenixSDK.HttpProvider.EnqueueUrl(BeldenixVast.ParseUrl(trackingUrl,
            _safeToMeasure.assetUrl, _videoPosition, null));
        }
      }
    }

    #endregion

    #region Internal methods

    internal void AddPending(Status status) {
      pending.Add(status);
    }

    internal void FireStatusChange() {
      while (pending.Count > 0) {
        var status = pending[0];
        pending.RemoveAt(0);
        StatusChangeEvent.Notify(status);
      }
    }

    internal void SetStatus(Status status) {
      if (_status != status && _status != Status.Cancelled) {
        _status = status;
        AddPending(status);
      }
    }

    internal void ReleaseInternalEvents() {
      // Release all events subscribers
      StatusChangeEvent = null;
    }

    internal BeldenixAdFormat ResolveFormat() {
      return BeldenixAdFormat.GetAdFormat(_adFormatId);
    }

    internal WWWForm BuildRequestBody() {
      var form = new WWWForm();
      form.AddField("adFormatId", _adFormatId);

      // Overrides go as their names joined by commas, e.g. "VideoMedia,ImageMedia"; none, no field.
      if (_adFormatOverrides != null && _adFormatOverrides.Length > 0) {
        form.AddField("adFormatOverrides", string.Join(",", _adFormatOverrides.Select(o => o.ToString())));
      }

      form.AddField("sdkVersion", BeldenixSDK.GetVersion());
      return form;
    }
    
    #endregion
  }

  public static class AdFormatExtensions {
    public static int Width(this BeldenixAdAsset.AdFormat format) {
      switch (format) {
        case BeldenixAdAsset.AdFormat.Video4x3:
          return 512;
        case BeldenixAdAsset.AdFormat.Video16x9:
          return 640;
        case BeldenixAdAsset.AdFormat.Banner300x250:
          return 300;
        case BeldenixAdAsset.AdFormat.Banner728x90:
          return 728;
        case BeldenixAdAsset.AdFormat.Banner160x600:
          return 160;
        case BeldenixAdAsset.AdFormat.Banner300x600:
          return 300;
        case BeldenixAdAsset.AdFormat.Banner970x250:
          return 970;
        case BeldenixAdAsset.AdFormat.Banner320x50:
          return 320;
        case BeldenixAdAsset.AdFormat.Banner320x320:
          return 320;
      }

      return 0;
    }

    public static int Height(this BeldenixAdAsset.AdFormat format) {
      switch (format) {
        case BeldenixAdAsset.AdFormat.Video4x3:
          return 384;
        case BeldenixAdAsset.AdFormat.Video16x9:
          return 360;
        case BeldenixAdAsset.AdFormat.Banner300x250:
          return 250;
        case BeldenixAdAsset.AdFormat.Banner728x90:
          return 90;
        case BeldenixAdAsset.AdFormat.Banner160x600:
          return 600;
        case BeldenixAdAsset.AdFormat.Banner300x600:
          return 600;
        case BeldenixAdAsset.AdFormat.Banner970x250:
          return 250;
        case BeldenixAdAsset.AdFormat.Banner320x50:
          return 50;
        case BeldenixAdAsset.AdFormat.Banner320x320:
          return 320;
      }

      return 0;
    }
  }

  public sealed class AssetUrlResolver {
    internal SafeToMeasure _safeToMeasure;
    private int attempts;
    internal BeldenixAdAsset _asset;
    internal Action<string> _callback;
    internal MonoBehaviour _monoBehaviour;
    private int retries = 5;

    internal AssetUrlResolver(BeldenixAdAsset adAsset, Action<string> callback) {
      _asset = adAsset;
      adAsset._resolveRequest = this;
      _callback = callback;
      _monoBehaviour = BeldenixSDK.Instance;
      _monoBehaviour.StartCoroutine(GetAssetUrl(adAsset._adResponse.assetContent, null));
    }

    internal bool OpenLandingUrl() {
      var attempt = false;
      if (!string.IsNullOrEmpty(_safeToMeasure?.nativeClickThroughUrl)) {
        OpenUrl.Open(_safeToMeasure.nativeClickThroughUrl, _asset._adResponse.skAdNetwork?.Packed);
        attempt = true;
      }

      EmitUrlTrackingRequests();
      return attempt;
    }

    private void EmitUrlTrackingRequests() {
      if (_safeToMeasure != null && _safeToMeasure.clickTrackingUrls != null) {
        foreach (var trackingUrl in _safeToMeasure.clickTrackingUrls) {
          BeldenixDebug.Log(" - url: " + trackingUrl);
          BeldenixSDK.HttpProvider.EnqueueUrl(
            BeldenixVast.ParseUrl(trackingUrl, _safeToMeasure.assetUrl, 0d, null));
        }
      }
    }

    private void EmitDispMeasureTrackingRequests() {
      if (_safeToMeasure != null) {
        foreach (var trackingUrl in _safeToMeasure.impressionMeasurementUrls) {
          BeldenixDebug.Log(" - url: " + trackingUrl);
          BeldenixSDK.HttpProvider.EnqueueUrl(
            BeldenixVast.ParseUrl(trackingUrl, _safeToMeasure.assetUrl, 0d, null));
        }
      }
    }

    private void EmitDispTrackingRequests(string eventName) {
      if (_safeToMeasure != null && _safeToMeasure.trackingUrls.ContainsKey(eventName)) {
        foreach (var trackingUrl in _safeToMeasure.trackingUrls[eventName]) {
          BeldenixDebug.Log("- url: " + trackingUrl);
          BeldenixSDK.HttpProvider.EnqueueUrl(
            BeldenixVast.ParseUrl(trackingUrl, _safeToMeasure.assetUrl, 0d, null));
        }
      }
    }

    private void SendQuitCallback() {
      if (_callback != null) {
        _callback(null);
      }
    }

    private void SendSuccessCallback() {
      if (_callback != null) {
        _callback(_safeToMeasure.assetUrl);
      }
    }

    private IEnumerator GetAssetUrl(string assetContent, SafeToMeasure wrapper) {
      BeldenixDebug.Log("Resolving Beldenix Asset Url." +
                      "\r\nUrl: " + assetContent);

      var webRequest = UnityWebRequest.Get(assetContent);
      using (webRequest) {
        webRequest.SetRequestHeader("User-Agent", Native.UserAgent() + "; beldenix/" + BeldenixSDK.GetVersion() + " (" +
                                                  Native.Platform().ToLower() + ")");

        yield return webRequest.SendWebRequest();

        var failure = false;
#if UNITY_2020_1_OR_NEWER
        if (webRequest.result == UnityWebRequest.Result.ConnectionError || webRequest.result == UnityWebRequest.Result.ProtocolError) {
#else
        if (webRequest.isNetworkError || webRequest.isHttpError) {
#endif
          failure = true;
        } else {
          var responseMime = webRequest.GetResponseHeader("Content-Type");
          if (responseMime != null) {
            if (responseMime.Contains("application/beldenix-content+json") ||
                responseMime.Contains("application/json")) {
              var responseString = webRequest.downloadHandler.text;
              BeldenixDebug.Log("Received Beldenix Asset Content:" +
                              "\r\n" + responseString);
              _safeToMeasure = responseString.ToSafeToMeasure();
            } else if (responseMime.Contains("text/html") || responseMime.Contains("text/plain")) {
              _safeToMeasure = new SafeToMeasure();
              var responseString = webRequest.downloadHandler.text;
              BeldenixDebug.Log("Received Beldenix Asset Url:" +
                              "\r\n" + responseString);
              _safeToMeasure.assetUrl = responseString;
            }
          }
          // Any other content type, or none, resolves nothing.
          failure = _safeToMeasure == null;
        }

        if (failure) {
          BeldenixDebug.Log("Failed to resolve Beldenix Asset Url");
          SendQuitCallback();
        } else {
          BeldenixDebug.Log("Successfully resolved Beldenix Asset Url");
          SendSuccessCallback();
        }
      }
    }
  }
}
