/*
 * Measures a video's length in seconds, given either as raw bytes or as a path to an existing
 * file, and reports it through a callback instead of a return value. Each public entry point
 * answers empty or missing input with -1 at once; otherwise it starts a coroutine on
 * BeldenixSDK.ContentManager. That coroutine builds a hidden, silent VideoPlayer and prepares it.
 * It polls each frame for up to 30 seconds, passes the length or -1 to the callback, then destroys
 * the player. The byte variant first writes the data to a temporary file and deletes it afterward.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Video;
using System.Collections;

namespace Beldenix
{
    public static class ResolveVideoDuration
    {
        /// <summary>
        /// The value is a length in seconds, or -1 when it could not be determined.
        /// </summary>
        public delegate void DurationCallback(double duration);

        /// <summary>
        /// Null or zero-length data gets -1 synchronously, so the callback can run inside this
        /// call; otherwise the result arrives on a later frame.
        /// </summary>
        public static void ResolveFromBytes(byte[] videoData, DurationCallback callback)
        {
            if (videoData == null || videoData.Length == 0)
            {
                callback?.Invoke(-1d);
                return;
            }
            BeldenixSDK.ContentManager.StartCoroutine(ResolveFromBytesRoutine(videoData, callback));
        }

        /// <summary>
        /// The existence check happens now, before the coroutine starts preparing the file.
        /// </summary>
        public static void ResolveFromPath(string filePath, DurationCallback callback)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                callback?.Invoke(-1d);
                return;
            }
            BeldenixSDK.ContentManager.StartCoroutine(ResolveFromPathRoutine(filePath, callback));
        }

        private static IEnumerator ResolveFromBytesRoutine(byte[] videoData, DurationCallback callback)
        {
            string tempFilePath = null;
            VideoPlayer videoPlayer = null;
            // The timeout is in real seconds because the loop adds Time.unscaledDeltaTime, which
            // ignores timeScale, so a paused game still times out; at 60 fps that is about 1800
            // frames.
            float timeout = 30f;
            float elapsed = 0f;

            try
            {
                // The N format gives 32 hex digits without hyphens, so concurrent calls write to
                // distinct files; the extension is .mp4 whatever the bytes contain.
                string tempFileName = $"temp_video_{Guid.NewGuid():N}.mp4";
                tempFilePath = Path.Combine(Application.temporaryCachePath, tempFileName);
                File.WriteAllBytes(tempFilePath, videoData);

                GameObject videoPlayerObject = new GameObject("TempVideoPlayer");
                // The object is hidden and not saved, so it must be destroyed explicitly, which
                // the success and failure paths below both do.
                videoPlayerObject.hideFlags = HideFlags.HideAndDontSave;
                videoPlayer = videoPlayerObject.AddComponent<VideoPlayer>();
                videoPlayer.source = VideoSource.Url;
                videoPlayer.url = $"file://{tempFilePath}";
                videoPlayer.playOnAwake = false;
                videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
                // Prepare is asynchronous: isPrepared turns true on a later frame, which the loop
                // below polls.
                videoPlayer.Prepare();
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"BeldenixResolveVideoDuration: Error processing video from bytes: {ex.Message}");
                callback?.Invoke(-1d);
                if (videoPlayer != null) UnityEngine.Object.DestroyImmediate(videoPlayer.gameObject);
                // A failed delete is only logged, so it cannot replace the -1 already sent.
                if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch (Exception deleteEx)
                    {
                        BeldenixDebug.LogWarning($"BeldenixResolveVideoDuration: Failed to delete temporary file: {deleteEx.Message}");
                    }
                }
                yield break;
            }

            // This wait sits outside the try because C# does not allow yield return inside a try
            // block that has a catch clause.
            while (!videoPlayer.isPrepared && elapsed < timeout)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (videoPlayer.isPrepared)
            {
                double duration = videoPlayer.length;
                // A zero or negative length also counts as failure, so callers get either a
                // positive length or -1.
                callback?.Invoke(duration > 0 ? duration : -1);
            }
            else
            {
                callback?.Invoke(-1d);
            }

            // Cleanup runs after the callback, so the temporary file still exists while the
            // callback executes.
            if (videoPlayer != null) UnityEngine.Object.DestroyImmediate(videoPlayer.gameObject);
            if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
            {
                try
                {
                    File.Delete(tempFilePath);
                }
                catch (Exception deleteEx)
                {
                    BeldenixDebug.LogWarning($"BeldenixResolveVideoDuration: Failed to delete temporary file: {deleteEx.Message}");
                }
            }
        }

        private static IEnumerator ResolveFromPathRoutine(string filePath, DurationCallback callback)
        {
            VideoPlayer videoPlayer = null;
            float timeout = 30f;
            float elapsed = 0f;

            try
            {
                GameObject videoPlayerObject = new GameObject("TempVideoPlayer");
                videoPlayerObject.hideFlags = HideFlags.HideAndDontSave;
                videoPlayer = videoPlayerObject.AddComponent<VideoPlayer>();
                videoPlayer.source = VideoSource.Url;
                // The caller's file is read in place, and unlike the byte routine nothing is
                // written or deleted.
                videoPlayer.url = $"file://{filePath}";
                videoPlayer.playOnAwake = false;
                videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
                videoPlayer.Prepare();
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"BeldenixResolveVideoDuration: Error processing video from path: {ex.Message}");
                callback?.Invoke(-1d);
                if (videoPlayer != null) UnityEngine.Object.DestroyImmediate(videoPlayer.gameObject);
                yield break;
            }

            // The polling is the same as in the byte routine: one check per frame for up to 30
            // unscaled seconds.
            while (!videoPlayer.isPrepared && elapsed < timeout)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (videoPlayer.isPrepared)
            {
                double duration = videoPlayer.length;
                callback?.Invoke(duration > 0 ? duration : -1);
            }
            else
            {
                callback?.Invoke(-1d);
            }

            if (videoPlayer != null) UnityEngine.Object.DestroyImmediate(videoPlayer.gameObject);
        }
    }
}
