using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Handles file downloading and caching for Beldenix SDK
    /// </summary>
    public class BeldenixDownloader
    {
        // Constants
        private const int DefaultTimeoutSeconds = 30;
        /// <summary>
        /// This sets the read buffer size, and with it the rate of progress calls. A 1 MB body
        /// gives at least 256 callbacks, more when reads return short.
        /// </summary>
        private const int ChunkSize = 4096; // 4KB chunks for streaming

        // Temp file suffix for partial downloads
        private const string TempFileSuffix = ".tmp";

        // Cache directory path
        private readonly string _cacheDirectory;

        // Active downloads tracking
        private readonly Dictionary<string, TaskCompletionSource<DownloadResult>> _completeActiveDownloads = new Dictionary<string, TaskCompletionSource<DownloadResult>>();
        /// <summary>
        /// Fast and complete downloads are tracked in separate maps, and CancelAllDownloads covers
        /// both. Temp paths exist only for complete downloads.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<DownloadResult>> _fastActiveDownloads = new Dictionary<string, TaskCompletionSource<DownloadResult>>();
        private readonly Dictionary<string, CancellationTokenSource> _completeDownloadCancellations = new Dictionary<string, CancellationTokenSource>();
        private readonly Dictionary<string, CancellationTokenSource> _fastDownloadCancellations = new Dictionary<string, CancellationTokenSource>();
        private readonly Dictionary<string, string> _activeTempFilePaths = new Dictionary<string, string>();

        public BeldenixDownloader(string customCacheDirectory = null)
        {
            // Set cache directory
            _cacheDirectory = customCacheDirectory ?? Path.Combine(Application.persistentDataPath, "BeldenixCache");

            // Ensure cache directory exists
            try
            {
                // A failure here is only logged, and the object remains usable.
                // DownloadCompleteFile creates the directory again before writing.
                if (!Directory.Exists(_cacheDirectory))
                {
                    Directory.CreateDirectory(_cacheDirectory);
                }
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to create cache directory: {ex.Message}");
            }
        }

        /// <summary>
        /// Generate a consistent hash for a URL to use as filename
        /// </summary>
        private string GenerateFileNameFromUrl(string url)
        {
            // Extract extension first
            string extension = string.Empty;
            try
            {
                // The Uri constructor throws for relative or malformed strings, and the name then
                // has no extension. AbsolutePath leaves out the query, so ".../ad.png?v=2" gives
                // ".png".
                Uri uri = new Uri(url);
                string pathWithoutQuery = uri.AbsolutePath;
                extension = Path.GetExtension(pathWithoutQuery);
            }
            catch (Exception) { }

            // The name is the lowercase hex SHA-1 of the UTF-8 URL: 20 bytes give 40 characters,
            // followed by the extension. The same URL always maps to the same name, while URLs
            // differing only in their query map to different names.
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(url));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString() + extension;
            }
        }

        /// <summary>
        /// Cancel all active downloads
        /// </summary>
        public void CancelAllDownloads()
        {
            // Every dictionary is copied under its own lock, and tokens are cancelled only after
            // all locks are released. Code triggered by Cancel therefore never runs while one of
            // these locks is held.
            List<CancellationTokenSource> allCts = new List<CancellationTokenSource>();
            List<string> tempFiles = new List<string>();

            lock (_completeDownloadCancellations)
            {
                allCts.AddRange(_completeDownloadCancellations.Values);
            }

            lock (_fastDownloadCancellations)
            {
                allCts.AddRange(_fastDownloadCancellations.Values);
            }

            lock (_activeTempFilePaths)
            {
                tempFiles.AddRange(_activeTempFilePaths.Values);
            }

            foreach (var cts in allCts)
            {
                try
                {
                    // The sources stay in the dictionaries until their download completes. The
                    // Complete methods then dispose them, so a running transfer still reads its
                    // token and ends as cancelled.
                    cts.Cancel();
                }
                catch (Exception ex)
                {
                    BeldenixDebug.LogWarning($"[BeldenixDownloader] Error cancelling download: {ex.Message}");
                }
            }

            // Clean up temp files
            foreach (var tempFile in tempFiles)
            {
                // A download still writing keeps its temp file open, so this delete can fail
                // silently. That download's own cancel handler tries the delete again.
                CleanupTempFile(tempFile);
            }

            if (allCts.Count > 0 || tempFiles.Count > 0)
            {
                BeldenixDebug.Log($"[BeldenixDownloader] Cancelled {allCts.Count} downloads and cleaned up {tempFiles.Count} temp files");
            }
        }

        /// <summary>
        /// Clean up a temporary file if it exists
        /// </summary>
        private void CleanupTempFile(string tempFilePath)
        {
            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Complete downloads and update all awaiting tasks
        /// </summary>
        private void CompleteFastDownload(string url, DownloadResult result)
        {
            TaskCompletionSource<DownloadResult> tcs;

            lock (_fastActiveDownloads)
            {
                if (_fastActiveDownloads.TryGetValue(url, out tcs))
                {
                    _fastActiveDownloads.Remove(url);
                }
            }

            lock (_fastDownloadCancellations)
            {
                if (_fastDownloadCancellations.TryGetValue(url, out var cts))
                {
                    _fastDownloadCancellations.Remove(url);
                    try { cts.Dispose(); }
                    catch { }
                }
            }

            if (tcs != null)
            {
                // SetResult runs after all locks are released, so continuations of waiting callers
                // do not run while a lock is held. With no entry, tcs stays null and the result is
                // simply dropped.
                tcs.SetResult(result);
            }
        }

        /// <summary>
        /// Complete downloads and update all awaiting tasks
        /// </summary>
        private void CompleteDownload(string url, DownloadResult result)
        {
            TaskCompletionSource<DownloadResult> tcs;

            lock (_completeActiveDownloads)
            {
                if (_completeActiveDownloads.TryGetValue(url, out tcs))
                {
                    _completeActiveDownloads.Remove(url);
                }
            }

            lock (_completeDownloadCancellations)
            {
                if (_completeDownloadCancellations.TryGetValue(url, out var cts))
                {
                    _completeDownloadCancellations.Remove(url);
                    try { cts.Dispose(); }
                    catch { }
                }
            }

            // Only complete downloads write temp files, so CompleteFastDownload has no matching
            // step.
            lock (_activeTempFilePaths)
            {
                _activeTempFilePaths.Remove(url);
            }

            if (tcs != null)
            {
                // As in CompleteFastDownload, the shared result is set only after every lock has
                // been released.
                tcs.SetResult(result);
            }
        }

        /// <summary>
        /// Check if sufficient disk space is available before downloading
        /// </summary>
        public bool HasSufficientDiskSpace(long requiredBytes)
        {
            try
            {
                // Get the drive where cache directory is located
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(_cacheDirectory));

                // Check if there's enough free space
                return drive.AvailableFreeSpace >= requiredBytes;
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogWarning($"[BeldenixDownloader] Failed to check disk space: {ex.Message}. Assuming enough space.");
                // Any failure of the check returns true, so a failed check never blocks a
                // download.
                return true; // Assume enough space if check fails
            }
        }

        /// <summary>
        /// Delete a specific file from cache
        /// </summary>
        public bool DeleteCachedFile(string filename)
        {
            try
            {
                string filePath = Path.Combine(_cacheDirectory, filename);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to delete file: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Delete a specific URL from cache
        /// </summary>
        public bool DeleteCachedUrl(string url)
        {
            try
            {
                string fileName = GenerateFileNameFromUrl(url);
                string filePath = Path.Combine(_cacheDirectory, fileName);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to delete file: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clear all cached files
        /// </summary>
        public int ClearCache()
        {
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                {
                    return 0;
                }

                // Only files at the top level are listed, and these include .tmp files of
                // downloads in progress.
                string[] files = Directory.GetFiles(_cacheDirectory);
                int count = 0;

                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                        // Files that cannot be deleted are skipped, so the count covers only files
                        // actually removed.
                        count++;
                    }
                    catch (Exception) { }
                }

                return count;
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to clear cache: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Get the size of cached files in bytes
        /// </summary>
        public long GetCacheSize()
        {
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                {
                    return 0;
                }

                string[] files = Directory.GetFiles(_cacheDirectory);
                long totalSize = 0;

                foreach (string file in files)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // The total also includes partial .tmp files.
                        totalSize += fileInfo.Length;
                    }
                    catch (Exception) { }
                }

                return totalSize;
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to get cache size: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Check if a file exists in cache (by filename)
        /// </summary>
        public bool IsFileCached(string filename)
        {
            try
            {
                string filePath = Path.Combine(_cacheDirectory, filename);
                return File.Exists(filePath);
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to check if file exists: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Check if a URL is cached
        /// </summary>
        public bool IsUrlCached(string url)
        {
            try
            {
                string fileName = GenerateFileNameFromUrl(url);
                string filePath = Path.Combine(_cacheDirectory, fileName);
                return File.Exists(filePath);
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to check if file exists: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get file bytes from cache
        /// </summary>
        public byte[] GetCachedFileBytes(string filename)
        {
            try
            {
                string filePath = Path.Combine(_cacheDirectory, filename);
                if (File.Exists(filePath))
                {
                    return File.ReadAllBytes(filePath);
                }
                return null;
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to read file: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get file bytes from cache by URL
        /// </summary>
        public byte[] GetCachedUrlBytes(string url)
        {
            try
            {
                string fileName = GenerateFileNameFromUrl(url);
                string filePath = Path.Combine(_cacheDirectory, fileName);
                if (File.Exists(filePath))
                {
                    return File.ReadAllBytes(filePath);
                }
                return null;
            }
            catch (Exception ex)
            {
                BeldenixDebug.LogError($"[BeldenixDownloader] Failed to read file: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get the path to a cached file by URL
        /// </summary>
        public string GetCachedUrlPath(string url)
        {
            // The path is returned whether or not the file exists. Unlike IsUrlCached, nothing is
            // caught here.
            string fileName = GenerateFileNameFromUrl(url);
            return Path.Combine(_cacheDirectory, fileName);
        }

        /// <summary>
        /// Download result containing file data and paths
        /// </summary>
        public class DownloadResult
        {
            public bool Success { get; }
            public string Error { get; }
            /// <summary>
            /// Data is set only by DownloadFile, and FilePath only by DownloadCompleteFile.
            /// RelativeFilePath is set only for streaming assets URLs.
            /// </summary>
            public byte[] Data { get; }        // For fast downloads (memory only)
            public string FilePath { get; }    // For complete downloads (absolute path)
            public string RelativeFilePath { get; }
            public long ResponseCode { get; }
            public long FileSize { get; }

            internal DownloadResult(bool success, string error = null,
                byte[] data = null, string filePath = null,
                string relativeFilePath = null, long responseCode = 0,
                long fileSize = 0)
            {
                Success = success;
                Error = error;
                Data = data;
                FilePath = filePath;
                RelativeFilePath = relativeFilePath;
                ResponseCode = responseCode;
                FileSize = fileSize;
            }
        }

        /// <summary>
        /// Download a file and save to cache, calling optional callback on progress
        /// </summary>
        public async Task<DownloadResult> DownloadCompleteFile(string url, Action<float> progressCallback = null, int timeoutSeconds = DefaultTimeoutSeconds)
        {
            if (string.IsNullOrEmpty(url))
            {
                return new DownloadResult(false, "URL is null or empty");
            }

            // Return the existing download if it's already in progress
            TaskCompletionSource<DownloadResult> existingTask = null;
            lock (_completeActiveDownloads)
            {
                _completeActiveDownloads.TryGetValue(url, out existingTask);
            }

            // A second caller for a URL already in progress gets the first caller's DownloadResult
            // object. Its own progressCallback and timeoutSeconds are never used.
            if (existingTask != null)
            {
                return await existingTask.Task;
            }

            // Check if file is already cached - return immediately if so
            bool withinAssetsDirectory = url.Contains(Application.streamingAssetsPath);
            if (!withinAssetsDirectory)
            {
                try
                {
                    string filename = GenerateFileNameFromUrl(url);
                    string filePath = Path.Combine(_cacheDirectory, filename);
                    // A cache hit depends only on a file existing under the hashed name. Partial
                    // downloads never count, because they are written under the .tmp suffix and
                    // renamed only after the whole body has been read.
                    if (File.Exists(filePath))
                    {
                        BeldenixDebug.Log($"[BeldenixDownloader] Using cached file from URI: {filename}");

                        return new DownloadResult(
                            true,
                            null,
                            filePath: filePath, // Return absolute path for SDK
                            relativeFilePath: null,
                            responseCode: 200,
                            fileSize: new FileInfo(filePath).Length
                        );
                    }
                }
                catch (Exception) { }
            }
            else
            {
                // If Application URL then we can return early
                BeldenixDebug.Log($"[BeldenixDownloader] Skipping caching for URL: {url} - localized inside project");
                return new DownloadResult(true, null, filePath: url, relativeFilePath: url, responseCode: 200);
            }

            // Create a new completion source for this download
            TaskCompletionSource<DownloadResult> completionSource = new TaskCompletionSource<DownloadResult>();
            lock (_completeActiveDownloads)
            {
                // The completion source is registered before the first await so that later callers
                // for this URL find it and wait. Every exit path after this point must pass
                // through CompleteDownload, or those callers would wait forever. A caller that
                // registered first since the lookup above is waited for instead.
                if (!_completeActiveDownloads.TryGetValue(url, out existingTask))
                {
                    _completeActiveDownloads[url] = completionSource;
                }
            }

            if (existingTask != null)
            {
                return await existingTask.Task;
            }

            // Create a unique cancellation token source with timeout for this download
            CancellationTokenSource cts = new CancellationTokenSource();
            lock (_completeDownloadCancellations)
            {
                _completeDownloadCancellations[url] = cts;
            }

            // Start the actual download process
            try
            {
                HttpClient httpClient = BeldenixHttpSingleton.Client;
                if (timeoutSeconds > 0)
                {
                    // The timer applies to this URL's token only. With timeoutSeconds of zero or
                    // less no timer is set, and only CancelAllDownloads can stop the download.
                    cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds)); // Set timeout for this request only
                }

                string tempFilePath = null;

                // ResponseHeadersRead lets GetAsync return once the headers arrive, so the body is
                // streamed chunk by chunk instead of buffered whole. The same token covers the
                // header wait and every read and write, so the timeout limits the whole transfer.
                using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    response.EnsureSuccessStatusCode();

                    // -1 marks an unknown length, which turns off both the disk space check and
                    // per-chunk progress.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1;
                    long bytesDownloaded = 0;

                    // Get filename and final file path
                    string filename = GenerateFileNameFromUrl(url);
                    string finalFilePath = Path.Combine(_cacheDirectory, filename);

                    // Create temporary file path for safe downloading
                    tempFilePath = finalFilePath + TempFileSuffix;

                    // Check available disk space before downloading
                    if (totalBytes > 0 && !HasSufficientDiskSpace(totalBytes))
                    {
                        CleanupTempFile(tempFilePath);
                        var spaceResult = new DownloadResult(false, $"Insufficient disk space for download. Required: {totalBytes} bytes");
                        CompleteDownload(url, spaceResult);
                        return spaceResult;
                    }

                    // Ensure temp directory exists
                    string tempDir = Path.GetDirectoryName(tempFilePath);
                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                    }

                    // Track the temp file path for cleanup on cancellation
                    lock (_activeTempFilePaths)
                    {
                        // The path is recorded so CancelAllDownloads can delete the partial file.
                        // CompleteDownload removes the entry.
                        _activeTempFilePaths[url] = tempFilePath;
                    }

                    using (Stream contentStream = await response.Content.ReadAsStreamAsync()) // Dispose Stream after using
                    {
                        // For streaming directly to file
                        using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Create))
                        {
                            byte[] buffer = new byte[ChunkSize]; // Use constant for chunk size
                            int bytesRead;
                            // ReadAsync may return fewer bytes than the buffer holds, so only
                            // bytesRead bytes are written and counted.
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead, cts.Token);

                                bytesDownloaded += bytesRead;

                                // Report progress if available and if we know the total size
                                if (totalBytes > 0 && progressCallback != null)
                                {
                                    // Progress is the fraction of the advertised length, reported
                                    // once per chunk. For example, 8192 of 32768 bytes gives 0.25.
                                    float progress = (float)bytesDownloaded / totalBytes;
                                    progressCallback(progress);
                                }
                            }
                        }

                        // Atomic rename operation - only move to final location on successful completion
                        // Handle race condition: check if another process already saved the file
                        if (File.Exists(finalFilePath))
                        {
                            // Another process already saved this file - use it, delete temp
                            CleanupTempFile(tempFilePath);
                            BeldenixDebug.Log($"[BeldenixDownloader] File already cached by another process: {filename}");

                            var existingResult = new DownloadResult(true, null,
                                filePath: finalFilePath, // Return absolute path for SDK
                                relativeFilePath: null,
                                responseCode: (long)response.StatusCode,
                                fileSize: new FileInfo(finalFilePath).Length);
                            CompleteDownload(url, existingResult);
                            return existingResult;
                        }

                        // Atomic rename: temp -> final
                        try
                        {
                            File.Move(tempFilePath, finalFilePath);
                            BeldenixDebug.Log($"[BeldenixDownloader] Download complete, saved to: {filename} (atomic)");
                        }
                        catch (IOException)
                        {
                            // Race condition: another thread created the file between our check and move
                            if (File.Exists(finalFilePath))
                            {
                                CleanupTempFile(tempFilePath);
                                BeldenixDebug.Log($"[BeldenixDownloader] File created by another process during move: {filename}");

                                var existingResult = new DownloadResult(true, null,
                                    filePath: finalFilePath, // Return absolute path for SDK
                                    relativeFilePath: null,
                                    responseCode: (long)response.StatusCode,
                                    fileSize: new FileInfo(finalFilePath).Length);
                                CompleteDownload(url, existingResult);
                                return existingResult;
                            }
                            // Any other IOException goes to the general handler, which deletes the
                            // temp file and completes all waiters with a failure.
                            throw;
                        }

                        var downloadResult = new DownloadResult(true, null,
                            filePath: finalFilePath, // Return absolute path for SDK
                            relativeFilePath: null,
                            responseCode: (long)response.StatusCode,
                            fileSize: new FileInfo(finalFilePath).Length);

                        // Report 100% progress at the end
                        progressCallback?.Invoke(1.0f);

                        // Complete all associated downloads with same result
                        CompleteDownload(url, downloadResult);
                        return downloadResult;
                    }
                }
            }
            catch (TaskCanceledException) when (cts.IsCancellationRequested)
            {
                var result = new DownloadResult(false, "Download cancelled or timed out");

                // Get temp file path for cleanup
                string tempFilePath;
                lock (_activeTempFilePaths)
                {
                    _activeTempFilePaths.TryGetValue(url, out tempFilePath);
                }

                // The tracked path is null when the failure came before the temp path was
                // recorded. File.Exists returns false for null, so nothing is deleted in that
                // case.
                CleanupTempFile(tempFilePath);
                CompleteDownload(url, result);
                return result;
            }
            catch (Exception ex)
            {
                var result = new DownloadResult(false, ex.Message);

                // Get temp file path for cleanup
                string tempFilePath;
                lock (_activeTempFilePaths)
                {
                    _activeTempFilePaths.TryGetValue(url, out tempFilePath);
                }

                CleanupTempFile(tempFilePath);
                CompleteDownload(url, result);
                return result;
            }
        }

        /// <summary>
        /// Download a file and hold the result in memory for immediate usage.
        /// </summary>
        public async Task<DownloadResult> DownloadFile(string url, Action<float> progressCallback = null, int timeoutSeconds = DefaultTimeoutSeconds)
        {
            if (string.IsNullOrEmpty(url))
            {
                return new DownloadResult(false, "URL is null or empty");
            }

            // Return the existing result if it's already in progress
            TaskCompletionSource<DownloadResult> existingTask = null;
            // DownloadFile does no cache lookup, and its bookkeeping is separate from
            // DownloadCompleteFile's. The same URL can run in both at once without sharing.
            lock (_fastActiveDownloads)
            {
                _fastActiveDownloads.TryGetValue(url, out existingTask);
            }

            if (existingTask != null)
            {
                return await existingTask.Task;
            }

            // Create a new completion source for this download
            TaskCompletionSource<DownloadResult> completionSource = new TaskCompletionSource<DownloadResult>();
            lock (_fastActiveDownloads)
            {
                // A caller that registered first since the lookup above is waited for instead.
                if (!_fastActiveDownloads.TryGetValue(url, out existingTask))
                {
                    _fastActiveDownloads[url] = completionSource;
                }
            }

            if (existingTask != null)
            {
                return await existingTask.Task;
            }

            // Create a unique cancellation token source with timeout for this download
            CancellationTokenSource cts = new CancellationTokenSource();
            lock (_fastDownloadCancellations)
            {
                _fastDownloadCancellations[url] = cts;
            }

            byte[] inMemoryData = null;

            long totalBytes = 0;

            // Start the actual download process
            try
            {
                HttpClient httpClient = BeldenixHttpSingleton.Client;
                if (timeoutSeconds > 0)
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds)); // Set timeout for this request only
                }

                using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    response.EnsureSuccessStatusCode();

                    totalBytes = response.Content.Headers.ContentLength ?? -1;
                    long bytesDownloaded = 0;

                    // The stream is pre-sized to Content-Length so it never grows. An unknown (-1)
                    // or zero length uses a growable stream instead.
                    using (MemoryStream memoryStream = totalBytes > 0 ? new MemoryStream((int)totalBytes) : new MemoryStream()) // Dispose MemoryStream after using
                    using (Stream contentStream = await response.Content.ReadAsStreamAsync()) // Dispose Stream after using
                    {
                        byte[] buffer = new byte[ChunkSize];
                        int bytesRead;
                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                        {
                            await memoryStream.WriteAsync(buffer, 0, bytesRead, cts.Token);

                            bytesDownloaded += bytesRead;

                            // Report progress if available and if we know the total size
                            if (totalBytes > 0 && progressCallback != null)
                            {
                                float progress = (float)bytesDownloaded / totalBytes;
                                progressCallback(progress);
                            }
                        }

                        // Convert to byte array before the streams are disposed
                        inMemoryData = memoryStream.ToArray();
                    }
                }
            }
            catch (TaskCanceledException) when (cts.IsCancellationRequested)
            {
                var result = new DownloadResult(false, "Download cancelled or timed out");
                CompleteFastDownload(url, result);
                return result;
            }
            catch (Exception ex)
            {
                var result = new DownloadResult(false, ex.Message);
                CompleteFastDownload(url, result);
                return result;
            }

            // Create result with the in-memory data
            DownloadResult downloadResult = new DownloadResult(true, null,
                    data: inMemoryData,
                    filePath: null,
                    relativeFilePath: null,
                    responseCode: 200, // Success status confirmed above with EnsureSuccessStatusCode
                    fileSize: inMemoryData.Length);

            // Report 100% progress at the end
            progressCallback?.Invoke(1.0f);

            // Complete all associated downloads with same result
            CompleteFastDownload(url, downloadResult);
            return downloadResult;
        }

    }
}
