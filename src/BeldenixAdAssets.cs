/*
 * Drives ad assets through a static, frame-by-frame state machine. RequestAdAsset adds a new asset
 * to a shared list. Each AssetUpdate call then moves every listed asset along: Start goes to an
 * API request coroutine, AdRequestSuccess goes to URL resolution, and AssetUrlResolved goes to a
 * background download that puts the file on disk or the bytes in memory. Requests and downloads
 * are counted by two static counters, each capped by BeldenixSDK.MaxParallelRequests. Background
 * results are handed back through BeldenixMainThreadDispatcher rather than applied on the worker
 * thread. An asset with a negative status is removed, which also deletes its disk file if no other
 * listed asset shares it, and SetFilesDirectory must run before the first request because the
 * downloader is built once from dirPath.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Beldenix
{
    public class BeldenixAdAssets
    {
        public BeldenixAdAssets()
        {
        }

        /// <summary>
        /// Created by Initialize on the first RequestAdAsset and reused by every download and by
        /// RemoveAllAdAssets; it stays null until then.
        /// </summary>
        private static BeldenixDownloader fileHandler = null;
        /// <summary>
        /// Read only when the downloader is first created, so a later SetFilesDirectory changes
        /// where ResetDirectory works but not where an existing downloader writes.
        /// </summary>
        private static string dirPath = null;

        /// <summary>
        /// Every asset AssetUpdate still drives. RequestAdAsset adds to it and only RemoveAdAsset
        /// takes out; DownloadAsset and SameAssetExists also scan it for assets that share a URL or
        /// a file.
        /// </summary>
        private static List<BeldenixAdAsset> adAssets = new List<BeldenixAdAsset>();

        /// <summary>
        /// Ad requests in flight: raised in AssetUpdate before ApiRequest starts, lowered by
        /// AdRequestFail, AdRequestNoAd or AdRequestSuccess.
        /// </summary>
        private static int currentAdRequests = 0;
        /// <summary>
        /// Downloads in flight: raised in AssetUpdate before DownloadAsset runs, lowered once per
        /// download either on the dispatcher or directly on the memory reuse path.
        /// </summary>
        private static int currentDownloads = 0;

        internal static bool initialized = false;

        /// <summary>
        /// Safe to call on every request; only the first call with fileHandler null builds the
        /// downloader.
        /// </summary>
        private static void Initialize()
        {
            if (fileHandler == null)
            {
                fileHandler = new BeldenixDownloader(dirPath);
            }
        }

        /// <summary>
        /// Affects downloads only if called before the first RequestAdAsset; see dirPath.
        /// </summary>
        public static void SetFilesDirectory(string filesDirectory)
        {
            dirPath = filesDirectory;
        }

        /// <summary>
        /// Empties the asset directory, creating it first if missing, and keeps the directory
        /// itself. Errors are logged, not thrown; a null dirPath makes CreateDirectory throw into
        /// the first catch. Files are deleted without touching adAssets, so ready disk assets may
        /// keep paths to files that are gone.
        /// </summary>
        public static void ResetDirectory()
        {
            if (!Directory.Exists(dirPath))
            {
                try
                {
                    Directory.CreateDirectory(dirPath);
                    BeldenixDebug.Log("Created ad asset directory: " + dirPath);
                }
                catch (Exception e)
                {
                    BeldenixDebug.LogError("Failed to create ad asset directory: " + e.Message);
                    // There is nothing to clear in a directory that could not be made.
                    return;
                }
            }

            // A failure on one entry stops the rest of the loop; entries already deleted stay
            // deleted.
            try
            {
                string[] files = Directory.GetFiles(dirPath);

                foreach (string file in files)
                {
                    File.Delete(file);
                }

                string[] dirs = Directory.GetDirectories(dirPath);

                foreach (string dir in dirs)
                {
                    // Recursive, so each subdirectory goes with all its contents.
                    Directory.Delete(dir, true);
                }

                BeldenixDebug.Log("Cleared ad asset directory: " + dirPath);
            }
            catch (Exception e)
            {
                BeldenixDebug.LogWarning("Failed to clear ad asset directory: " + e.Message);
            }
        }

        public static BeldenixAdAsset RequestAdAsset(BeldenixAdAsset.AdFormat adFormat, BeldenixAdAsset.StorageKind storage, bool clickable)
        {
            // Passes an empty override array rather than null.
            return RequestAdAsset(adFormat, new BeldenixAdAsset.AdFormatOverride[] { }, storage, clickable);
        }

        /// <summary>
        /// Only creates and lists the asset; no network work happens here, and later AssetUpdate
        /// calls drive it according to its status.
        /// </summary>
        public static BeldenixAdAsset RequestAdAsset(BeldenixAdAsset.AdFormat adFormat, BeldenixAdAsset.AdFormatOverride[] adFormatOverrides, BeldenixAdAsset.StorageKind storage, bool clickable)
        {
            Initialize();

            BeldenixAdAsset adAsset = new BeldenixAdAsset(adFormat, adFormatOverrides, storage, clickable);
            adAssets.Add(adAsset);

            return adAsset;
        }

        public static bool RemoveAdAsset(BeldenixAdAsset adAsset)
        {
            // Set before the early return so a refused call still marks the asset, and a download
            // that finishes later reports DownloadFailed instead of AssetReady.
            adAsset.destroy = true;

            // A status above zero other than AssetReady means work may still be running, so the
            // asset stays listed and false is returned.
            if (adAsset._status > 0 && adAsset._status != BeldenixAdAsset.Status.AssetReady)
            {
                return false;
            }

            // Only a disk asset with a recorded file path has anything to delete.
            if (adAsset.assetDownloadResult != null && adAsset._storage == BeldenixAdAsset.StorageKind.Disk && !string.IsNullOrEmpty(adAsset.assetDownloadResult.FilePath))
            {
                try
                {
                    // Check if another ad asset is using the same asset file
                    if (File.Exists(adAsset.assetDownloadResult.FilePath) && !SameAssetExists(adAsset))
                    {
                        // adAsset is still in adAssets at this point, which is why SameAssetExists
                        // has to skip itself.
                        File.Delete(adAsset.assetDownloadResult.FilePath);
                        BeldenixDebug.Log("Deleted ad asset file: " + adAsset.assetDownloadResult.FilePath);
                    }
                }
                catch (Exception e)
                {
                    BeldenixDebug.LogWarning("Failed to delete ad asset file: " + e.Message);
                }
            }

            // Removed only after the file check, since SameAssetExists scans this same list.
            adAssets.Remove(adAsset);
            adAsset.ReleaseInternalEvents();

            return true;
        }

        /// <summary>
        /// With stopDownloads, the downloader's transfers are cancelled and unfinished assets are
        /// marked Cancelled before removal; without it, only assets RemoveAdAsset accepts leave the
        /// list now.
        /// </summary>
        public static void RemoveAllAdAssets(bool stopDownloads = true)
        {
            if (stopDownloads && fileHandler != null)
            {
                fileHandler.CancelAllDownloads();
            }

            // Walks a copy, because without stopDownloads RemoveAdAsset keeps an asset still in
            // progress in the list. It only flags it destroy, so a download that ends after this
            // leaves it DownloadFailed and AssetUpdate removes it then.
            foreach (BeldenixAdAsset adAsset in adAssets.ToList())
            {
                // Marking Cancelled here lets the catch in DownloadAsset recognise the
                // cancellation when it runs later on the dispatcher, so it skips its error log and
                // keeps this status.
                if (stopDownloads && adAsset._status >= 0 && adAsset._status != BeldenixAdAsset.Status.AssetReady)
                {
                    adAsset.SetStatus(BeldenixAdAsset.Status.Cancelled);
                }
                
                RemoveAdAsset(adAsset);
            }

            BeldenixDebug.Log("Remaining ad assets: " + adAssets.Count);
        }

        /// <summary>
        /// Coroutine started by AssetUpdate. It ends by calling exactly one of AdRequestFail,
        /// AdRequestNoAd or AdRequestSuccess, which set the next status and free the request slot.
        /// </summary>
        private static IEnumerator ApiRequest(BeldenixAdAsset adAsset)
        {
            WWWForm requestBody = adAsset.BuildRequestBody();
            BeldenixAdFormat format = adAsset.ResolveFormat();

            string url = BeldenixSDK.CreateApiUrl($"{BeldenixSDK.API_APP_PATH}/{BeldenixSDK.Settings.appId}/spot/request");

            using (UnityWebRequest request = UnityWebRequest.Post(url, requestBody))
            {
                request.timeout = BeldenixSDK.API_TIMEOUT_S;
                request.SetRequestHeader("X-Beldenix-Sdk-Version", BeldenixSDK.GetVersion());

                yield return request.SendWebRequest();

                // Transport errors and timeouts take this branch, before any body is read.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    AdRequestFail(adAsset, request.error);
                }
                else
                {
                    // A 204 at HTTP level means there is no ad and no body to parse.
                    if (request.responseCode == BeldenixSDK.HTTP_STATUS_NO_CONTENT)
                    {
                        AdRequestNoAd(adAsset, (int)request.responseCode);
                    }
                    else
                    {
                        string response = request.downloadHandler.text;

                        AdRequestData adRequestData;
                        try
                        {
                            string jsonInput = response;

                            // A JSON object or array body is nested under a root key before
                            // parsing.
                            if (jsonInput.StartsWith("{") || jsonInput.StartsWith("["))
                            {
                                jsonInput = "{ \"root\": " + jsonInput + "}";
                            }

                            // The key holding the ad is "spot" for the MediaSpot format and
                            // "request" otherwise. Replace renames every quoted occurrence to
                            // "payload", nested ones included, so JsonUtility fills
                            // AdRequestData.payload.
                            string field = "request";

                            if (format == BeldenixAdFormat.MediaSpot)
                            {
                                field = "spot";
                            }

                            jsonInput = jsonInput.Replace("\"" + field + "\":", "\"payload\":");
                            // Renamed the same way so the block maps onto settingsRoot, whose
                            // statusCode is read below.
                            jsonInput = jsonInput.Replace("\"settings\":", "\"settingsRoot\":");

                            adRequestData = JsonUtility.FromJson<AdRequestData>(jsonInput);
                        }
                        catch (Exception e)
                        {
                            BeldenixDebug.LogError($"Ad asset request failed at JSON parsing: {e.Message}\n Raw Response: {response}");
                            AdRequestFail(adAsset, "Ad request response parsing failure");
                            yield break;
                        }

                        // A body statusCode of 0 is success, and 204 means no ad. In the 204 case
                        // AdRequestNoAd receives the HTTP response code, not the code from the
                        // body.
                        if (adRequestData.settingsRoot.statusCode == 0)
                        {
                            AdRequestSuccess(adAsset, adRequestData.payload);
                        }
                        else if (adRequestData.settingsRoot.statusCode == BeldenixSDK.HTTP_STATUS_NO_CONTENT)
                        {
                            AdRequestNoAd(adAsset, (int)request.responseCode);
                        }
                        else
                        {
                            AdRequestFail(adAsset, "Ad request result failure");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All three result handlers lower currentAdRequests exactly once, which keeps the cap in
        /// AssetUpdate accurate.
        /// </summary>
        private static void AdRequestFail(BeldenixAdAsset adAsset, string error)
        {
            BeldenixDebug.LogWarning($"AdRequest Failed: {error}");

            currentAdRequests--;
            adAsset.SetStatus(BeldenixAdAsset.Status.AdRequestFailed);
        }

        private static void AdRequestNoAd(BeldenixAdAsset adAsset, int responseCode)
        {
            BeldenixDebug.LogWarning($"AdRequest No Ad");

            currentAdRequests--;
            adAsset.SetStatus(BeldenixAdAsset.Status.NoAd);
        }

        /// <summary>
        /// Stores the response for ResolveAssetUrl, which AssetUpdate calls on the next pass once
        /// the status is AdRequestSuccess.
        /// </summary>
        private static void AdRequestSuccess(BeldenixAdAsset adAsset, BeldenixAdResponse response)
        {
            BeldenixDebug.Log($"AdRequest Success");

            currentAdRequests--;
            adAsset._adResponse = response;

            // Keeping a positive server duration lets DownloadAsset skip measuring the media,
            // because it resolves duration only when _videoDuration is 0 or less.
            if (adAsset.IsVideo() && adAsset._adResponse.assetDuration > 0)
            {
                adAsset._videoDuration = (float)adAsset._adResponse.assetDuration;
            }

            adAsset.SetStatus(BeldenixAdAsset.Status.AdRequestSuccess);
        }

        /// <summary>
        /// AssetUpdate takes a download slot before calling this, so every path below returns it
        /// exactly once.
        /// </summary>
        private static void DownloadAsset(BeldenixAdAsset adAsset)
        {
            // A memory asset reuses the content, progress and duration of another memory asset
            // with the same URL and non-empty content, and then downloads nothing.
            if (adAsset._storage == BeldenixAdAsset.StorageKind.Memory && !adAsset.destroy)
            {
                foreach (BeldenixAdAsset otherAdAsset in adAssets)
                {
                    if (otherAdAsset == adAsset)
                    {
                        continue;
                    }

                    // The other asset must be a memory asset with non-empty bytes, so a disk asset
                    // or one still downloading is never reused.
                    if (otherAdAsset._assetUrl != null && otherAdAsset._assetUrl == adAsset._assetUrl && otherAdAsset.assetDownloadResult != null && otherAdAsset._storage == BeldenixAdAsset.StorageKind.Memory && otherAdAsset.assetDownloadResult.Data != null && otherAdAsset.assetDownloadResult.Data.Length > 0)
                    {
                        adAsset._downloadProgress = otherAdAsset._downloadProgress;
                        adAsset.assetDownloadResult = otherAdAsset.assetDownloadResult;
                        adAsset._assetData = otherAdAsset._assetData;
                        adAsset._videoDuration = otherAdAsset._videoDuration;
                        adAsset.SetStatus(BeldenixAdAsset.Status.AssetReady);

                        // Returns the slot AssetUpdate took, since no download runs.
                        currentDownloads--;
                        return;
                    }
                }
            }

            // The download runs off the main thread. Every state change goes back through
            // BeldenixMainThreadDispatcher. Each branch, including the catch and an unknown
            // storage kind, decrements currentDownloads exactly once.
            Task.Run(async () =>
            {
                try
                {
                    if (adAsset._storage == BeldenixAdAsset.StorageKind.Disk)
                    {
                        // Progress arrives off the main thread and is queued, so _downloadProgress
                        // is written only from the dispatcher.
                        BeldenixDownloader.DownloadResult res = await fileHandler.DownloadCompleteFile(adAsset._assetUrl, (progress) =>
                        {
                            BeldenixMainThreadDispatcher.Enqueue(() =>
                            {
                                adAsset._downloadProgress = progress;
                            });
                        }, 30);

                        BeldenixMainThreadDispatcher.Enqueue(() =>
                        {
                            // Stored even on failure or destroy, so RemoveAdAsset can later find
                            // and delete a file that was written.
                            adAsset.assetDownloadResult = res;

                            // A destroyed asset reports DownloadFailed even when the file arrived,
                            // which routes it to removal in AssetUpdate.
                            if (res.Success && !adAsset.destroy)
                            {
                                // A duration already known from the ad response or VAST data skips
                                // this step.
                                if (adAsset.IsVideo() && adAsset._videoDuration <= 0f)
                                {
                                    // Resolve video duration if needed after download
                                    ResolveVideoDuration.ResolveFromPath(res.FilePath, (duration) =>
                                    {
                                        if (duration > 0)
                                        {
                                            adAsset._videoDuration = (float)duration;

                                            // The path fields are set only once the duration is
                                            // valid, so a video whose duration can't be read never
                                            // becomes AssetReady.
                                            adAsset._filePath = res.FilePath;
                                            adAsset._assetFilepath = res.RelativeFilePath;
                                            adAsset.SetStatus(BeldenixAdAsset.Status.AssetReady);
                                        }
                                        else
                                        {
                                            adAsset.SetStatus(BeldenixAdAsset.Status.InvalidAsset);
                                        }
                                    });
                                }
                                else
                                {
                                    adAsset._filePath = res.FilePath;
                                    adAsset._assetFilepath = res.RelativeFilePath;
                                    adAsset.SetStatus(BeldenixAdAsset.Status.AssetReady);
                                }
                            }
                            else
                            {
                                adAsset.SetStatus(BeldenixAdAsset.Status.DownloadFailed);
                            }

                            // Runs as soon as ResolveFromPath returns, whether or not its callback
                            // has fired, so the slot can be freed before duration resolution ends.
                            currentDownloads--;
                        });
                    }
                    else if (adAsset._storage == BeldenixAdAsset.StorageKind.Memory)
                    {
                        // Same flow as the disk branch, but the content is kept as bytes in
                        // res.Data instead of a file.
                        BeldenixDownloader.DownloadResult res = await fileHandler.DownloadFile(adAsset._assetUrl, (progress) =>
                        {
                            BeldenixMainThreadDispatcher.Enqueue(() =>
                            {
                                adAsset._downloadProgress = progress;
                            });
                        }, 30);

                        BeldenixMainThreadDispatcher.Enqueue(() =>
                        {
                            adAsset.assetDownloadResult = res;

                            if (res.Success && !adAsset.destroy)
                            {
                                if (adAsset.IsVideo() && adAsset._videoDuration <= 0f)
                                {
                                    // Resolve video duration if needed after download
                                    ResolveVideoDuration.ResolveFromBytes(res.Data, (duration) =>
                                    {
                                        if (duration > 0)
                                        {
                                            adAsset._videoDuration = (float)duration;

                                            adAsset._assetData = res.Data;
                                            // _assetData is filled only after a valid duration;
                                            // these bytes are what a later memory asset with the
                                            // same URL can reuse.
                                            adAsset.SetStatus(BeldenixAdAsset.Status.AssetReady);
                                        }
                                        else
                                        {
                                            adAsset.SetStatus(BeldenixAdAsset.Status.InvalidAsset);
                                        }
                                    });
                                }
                                else
                                {
                                    adAsset._assetData = res.Data;
                                    adAsset.SetStatus(BeldenixAdAsset.Status.AssetReady);
                                }
                            }
                            else
                            {
                                adAsset.SetStatus(BeldenixAdAsset.Status.DownloadFailed);
                            }

                            currentDownloads--;
                        });
                    }
                    else
                    {
                        // An unknown storage kind downloads nothing; only the slot is returned.
                        BeldenixMainThreadDispatcher.Enqueue(() =>
                        {
                            currentDownloads--;
                        });
                    }
                }
                catch (Exception e)
                {
                    BeldenixMainThreadDispatcher.Enqueue(() =>
                    {
                        // RemoveAllAdAssets sets Cancelled on the main thread before this queued
                        // action runs, so a cancelled download is neither logged nor overwritten.
                        if (adAsset._status != BeldenixAdAsset.Status.Cancelled)
                        {
                            Debug.LogError(String.Format("Download failed: {0}", e.Message));
                            adAsset.SetStatus(BeldenixAdAsset.Status.DownloadFailed);
                        }

                        currentDownloads--;
                    });
                }
            });
        }

        /// <summary>
        /// RemoveAdAsset calls this before deleting a disk file. It returns true when any other
        /// listed asset holds a download result with the same non-empty FilePath. The caller must
        /// ensure adAsset.assetDownloadResult is not null.
        /// </summary>
        internal static bool SameAssetExists(BeldenixAdAsset adAsset)
        {
            string path = adAsset.assetDownloadResult.FilePath;

            foreach (BeldenixAdAsset otherAdAsset in adAssets)
            {
                if (otherAdAsset == adAsset)
                {
                    continue;
                }

                if (otherAdAsset.assetDownloadResult != null && adAsset._storage == BeldenixAdAsset.StorageKind.Disk && !string.IsNullOrEmpty(otherAdAsset.assetDownloadResult.FilePath) && path == otherAdAsset.assetDownloadResult.FilePath)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAdAsset taking out the current item does not skip
        /// the rest. The bounds check covers the list shrinking during FireStatusChange or
        /// callbacks.
        /// </summary>
        internal static void AssetUpdate()
        {
            int i = adAssets.Count - 1;

            while (i >= 0)
            {
                BeldenixAdAsset adAsset = (i < adAssets.Count) ? adAssets[i] : null;

                if (adAsset == null)
                {
                    i--;
                    continue;
                }

                // Raises any status set since the previous call, such as one set by a download,
                // duration or VAST callback.
                adAsset.FireStatusChange();

                // Start waits here while currentAdRequests is at BeldenixSDK.MaxParallelRequests.
                // The counter goes up before the coroutine starts and down in exactly one of the
                // three result handlers.
                if (adAsset._status == BeldenixAdAsset.Status.Start)
                {
                    if (currentAdRequests < BeldenixSDK.MaxParallelRequests)
                    {
                        // Taken before the coroutine starts, so other Start assets in this same
                        // walk see the slot as used.
                        currentAdRequests++;

                        adAsset.SetStatus(BeldenixAdAsset.Status.AdRequest);
                        BeldenixSDK.Instance.StartCoroutine(ApiRequest(adAsset));
                    }
                }
                else if (adAsset._status == BeldenixAdAsset.Status.AdRequestSuccess)
                {
                    // The status changes before the call, so an asset waiting on an asynchronous
                    // VAST callback is not resolved again on the next update.
                    adAsset.SetStatus(BeldenixAdAsset.Status.ResolveAssetUrl);
                    ResolveAssetUrl(adAsset);
                }
                else if (adAsset._status == BeldenixAdAsset.Status.AssetUrlResolved)
                {
                    // Shares the MaxParallelRequests cap with ad requests but uses its own
                    // counter, so up to that many requests and that many downloads can run
                    // together.
                    if (currentDownloads < BeldenixSDK.MaxParallelRequests)
                    {
                        currentDownloads++;

                        adAsset.SetStatus(BeldenixAdAsset.Status.DownloadAsset);
                        DownloadAsset(adAsset);
                    }
                }

                // Runs FireStatusChange again so a status set above is raised before the visibility
                // and removal checks in this same frame.
                adAsset.FireStatusChange();

                if (adAsset._status == BeldenixAdAsset.Status.AssetReady)
                {
                    // A displayDuration of -1 hides a ready asset and any other value shows it;
                    // this runs on every update for each ready asset.
                    adAsset.SetVisible(!(adAsset.displayDuration == -1f));
                }

                // A negative status ends the asset. RemoveAdAsset drops it from the list, which
                // the backward walk tolerates.
                if (adAsset._status < 0)
                {
                    RemoveAdAsset(adAsset);
                }

                i--;
            }
        }


        /// <summary>
        /// Picks the media URL from mediaType and sets AssetUrlResolved or InvalidAsset. VAST types
        /// with empty assetContent, video or image without assetUrl, and any other mediaType all
        /// fall through to InvalidAsset.
        /// </summary>
        private static void ResolveAssetUrl(BeldenixAdAsset adAsset)
        {
            if (adAsset._adResponse.mediaType == "vast" || adAsset._adResponse.mediaType == "vast_video")
            {
                if (!string.IsNullOrEmpty(adAsset._adResponse.assetContent))
                {
                    // The VAST parser reports the media URL through this callback, and the asset
                    // stays in ResolveAssetUrl until it does.
                    adAsset.vastAd = new BeldenixVASTAd(adAsset, (assetUrl) =>
                    {
                        if (!string.IsNullOrEmpty(assetUrl))
                        {
                            // If the callback runs inside the BeldenixVASTAd constructor,
                            // adAsset.vastAd is not assigned yet, so the VAST data and duration
                            // are skipped in that case.
                            if (adAsset.vastAd != null)
                            {
                                adAsset.vastAdData = adAsset.vastAd.vastAdData;

                                // The VAST duration replaces any assetDuration stored by
                                // AdRequestSuccess.
                                adAsset._videoDuration = (float)adAsset.vastAdData.Duration;
                            }

                            adAsset._assetUrl = assetUrl;
                            adAsset.SetStatus(BeldenixAdAsset.Status.AssetUrlResolved);
                        }
                        else
                        {
                            adAsset.SetStatus(BeldenixAdAsset.Status.InvalidAsset);
                        }
                    });
                    return;
                }
            }
            else if (adAsset._adResponse.mediaType == "video" && !string.IsNullOrEmpty(adAsset._adResponse.assetUrl))
            {
                adAsset._assetUrl = adAsset._adResponse.assetUrl;
                adAsset.SetStatus(BeldenixAdAsset.Status.AssetUrlResolved);
                return;
            }
            else if(adAsset._adResponse.mediaType == "image" && !string.IsNullOrEmpty(adAsset._adResponse.assetUrl))
            {
                adAsset._assetUrl = adAsset._adResponse.assetUrl;
                adAsset.SetStatus(BeldenixAdAsset.Status.AssetUrlResolved);
                return;
            }

            // Reached by every case that returned no URL above.
            adAsset.SetStatus(BeldenixAdAsset.Status.InvalidAsset);
        }
    }
}
