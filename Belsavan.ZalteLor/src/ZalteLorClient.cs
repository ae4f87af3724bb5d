/*
 * Keeps a local folder of asset files in step with a JSON manifest on a server and lets callers
 * read those files by asset name. The constructor reloads the last saved manifest from disk as the
 * current one. DownloadNewManifest fetches the server manifest into a pending slot, reusing it for
 * a few seconds. GetState compares the pending and current manifests and checks local files.
 * UpdateInternal downloads the missing files, verifies every entry, and only then saves the
 * pending manifest to disk and promotes it to current, keeping the previous file as a backup for
 * TryPerformRollback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Belsavan.ZalteLor.Http;
using Belsavan.ZalteLor.ServerDataExchange;

using Newtonsoft.Json;

namespace Belsavan.ZalteLor
{
    /// <summary>
    /// Computes an MD5 digest of a stream. A fresh provider is created and disposed on each call,
    /// so concurrent callers never share hashing state.
    /// </summary>
    internal static class Md5
    {
        public static byte[] ComputeHash(Stream data)
        {
            using (var md5 = new MD5CryptoServiceProvider())
                return md5.ComputeHash(data);
        }
    }

    public class ZalteLorClient : IDisposable
    {
        /// <summary>
        /// Snapshot built by GetStateInternal: Sync compares the local manifest with the server's,
        /// and Integrity describes the local files.
        /// </summary>
        public struct State
        {
            public SyncState Sync { get; internal set; }
            public IntegrityState Integrity { get; internal set; }
        }

        public delegate void LogMessageDelegate(LogLevel level, string message);

        /// <summary>
        /// Starts with a no-op handler so the event can be raised without a null check, even when
        /// nobody has subscribed.
        /// </summary>
        public event LogMessageDelegate LogMessage = (a, b) => { };

        public readonly string ManifestUrl;

        // Arbitrary value that sets the maximum age (in milliseconds) from which
        // a manifest should be downloaded. If less time has passed, we re-use
        // _pendingManifest to avoid spamming the server with requests
        private const int PendingManifestCacheTTLMs = 4000;

        readonly string _localStorageDirectory;
        /// <summary>
        /// Each access builds a new FileInfo or DirectoryInfo, so Exists reflects the disk at that
        /// moment and not a value cached by an earlier instance.
        /// </summary>
        internal DirectoryInfo LocalFileStorage => new DirectoryInfo(Path.Combine(_localStorageDirectory, "files"));
        internal FileInfo ManifestStorage => new FileInfo(Path.Combine(_localStorageDirectory, "manifest.dat"));
        internal FileInfo BackupManifestStorage => new FileInfo(Path.Combine(_localStorageDirectory, "manifest.dat.bak"));
        /// <summary>
        /// The two locks are always taken in the same order, internal then current, by every method
        /// that holds both. Readers such as OpenStream take only the manifest lock, so they are not
        /// blocked for a whole update.
        /// </summary>
        readonly object _currentManifestSyncRoot = new object();
        readonly object _internalStateSyncRoot = new object();

        // This one is used to decide if we may re-use _pendingManifest or not
        readonly Stopwatch _pendingManifestTtlWatch = new Stopwatch();

        // _currentManifest is the last manifest downloaded from server, given that
        // it has been downloaded and files checksum are valid
        Manifest _currentManifest;

        // _pendingManifest is the last manifest downloaded from server, given that
        // it has been downloaded, regardless if related assets are available or if files
        // have correct checksum. It is used to communicate with ZalteLorClient.UpdateInternal
        // so that it knows which files to download, and feed the new current manifest
        // if applicable
        Manifest _pendingManifest;

        /// <summary>
        /// Owned by this client: Dispose disposes it.
        /// </summary>
        readonly IZalteLorHttpClient _httpClient;

        public ZalteLorClient(string localStorageDirectory, string manifestUrl, IZalteLorHttpClient httpClient)
        {
            if (localStorageDirectory == null)
                throw new ArgumentNullException("localStorageDirectory");

            if (manifestUrl == null)
                throw new ArgumentNullException("manifestUrl");

            if (httpClient == null)
                throw new ArgumentNullException("httpClient");

            _localStorageDirectory = localStorageDirectory;
            ManifestUrl = manifestUrl;
            _httpClient = httpClient;

            // The files folder must exist before downloads write into it and before DeleteOldFiles
            // enumerates it.
            if (!LocalFileStorage.Exists)
                LocalFileStorage.Create();

            if (ManifestStorage.Exists)
            {
                Manifest manifest = null;

                // An unreadable manifest file is only logged. _currentManifest stays null, which
                // GetState then reports as ManifestMissing and Outdated, so the next update
                // rebuilds everything.
                try
                {
                    using (BinaryReader reader = new BinaryReader(ManifestStorage.OpenRead()))
                        manifest = Manifest.Deserialize(reader, this);
                }
                catch (Exception ex)
                {
                    LogException("Failed to deserialize existing manifest", ex, LogLevel.Warning);
                }

                lock (_currentManifestSyncRoot)
                {
                    _currentManifest = manifest;
                }
            }

            // Routes errors raised inside the HTTP client into this client's LogMessage event at
            // Debug level.
            httpClient.ExceptionHandler += (Exception ex) =>
            {
                LogException("Http download failure", ex, LogLevel.Debug);
            };
        }

        /// <summary>
        /// Returns whatever the HTTP client produced, even when the status is not Success.
        /// DownloadNewManifest treats a null result as a failed download.
        /// </summary>
        private string DownloadStringSync(string url)
        {
            DownloadResult status;
            string content = _httpClient.DownloadStringSync(url, out status);

            if (status != DownloadResult.Success)
                LogMessage(LogLevel.Error, string.Format("Http client failed to download {0}, status : {1}", url, status));

            return content;
        }

        /// <summary>
        /// Downloads the listed files in parallel and fills the first half of the overall progress
        /// range. It returns true only when every file reports Success. The updated counters are
        /// written back through info.
        /// </summary>
        private bool DownloadFilesSync(IList<FileDownloadInfo> infos, ref UpdateProgressInfo info, Action<UpdateProgressInfo> progress)
        {
            // An empty list means every file is already valid locally, so there is nothing to wait
            // for.
            if (infos.Count == 0)
                return true;

            // A ref parameter cannot be captured by a lambda, so the counters are worked on in a
            // local and written back to info at the end.
            UpdateProgressInfo localInfo = info;
            long errors = 0;

            // Runs once per finished file, possibly on several threads at once, hence the
            // Interlocked operations on shared counters.
            DownloadFileCallback callback = (result, x) =>
            {
                if (result != DownloadResult.Success)
                {
                    Interlocked.Increment(ref errors);
                    return;
                }

                Interlocked.Increment(ref localInfo.DownloadedFiles);

                // Example: with 40 and 60 bytes to download, finishing the 40-byte file gives
                // 40/100 = 0.4, scaled to 0.2 overall.
                double currentProgress = ((double)Interlocked.Add(ref localInfo.DownloadedBytes, x.Size)) / Interlocked.Read(ref localInfo.TotalBytesToDownload);
                Interlocked.Exchange(ref localInfo.CurrentFilename, x.Filename);
                Interlocked.Exchange(ref localInfo.Progress, currentProgress * 0.5);
                progress(localInfo);
            };

            // Attaches the shared callback to each entry as the sequence is enumerated by the HTTP
            // client.
            var result = _httpClient.DownloadFilesAsync(infos.Select(i => { i.Callback = callback; return i; }));
            result.ConfigureAwait(false);
            // Blocks the calling thread until every download has completed or failed.
            result.Wait();

            info = localInfo;

            return Interlocked.Read(ref errors) == 0;
        }

        // The internal state lock keeps a state check from replacing the pending manifest while an
        // update runs on another thread.
        public State GetState()
        {
            lock (_internalStateSyncRoot)
                return GetStateInternal(false);
        }

        /// <summary>
        /// Same as GetState but passes skipHashingVerification, which FileEntry.GetState receives
        /// for every file.
        /// </summary>
        public State GetStateFast()
        {
            lock (_internalStateSyncRoot)
                return GetStateInternal(true);
        }

        /// <summary>
        /// Refreshes the pending manifest, then under the manifest lock compares it with the
        /// current one and checks every current file in parallel. Callers must already hold
        /// _internalStateSyncRoot, because DownloadNewManifest writes _pendingManifest.
        /// </summary>
        private State GetStateInternal(bool skipHashingVerification)
        {
            State state = new State();

            // Within the cache window this reuses the pending manifest instead of contacting the
            // server.
            bool success = DownloadNewManifest();

            lock (_currentManifestSyncRoot)
            {
                // Sync state
                if (success)
                {
                    // Manifest's == compares contents, so a pending manifest downloaded again is
                    // Valid when the server's manifest has not changed.
                    if (_currentManifest == null)
                        state.Sync = SyncState.Outdated;
                    else if (_currentManifest == _pendingManifest)
                        state.Sync = SyncState.Valid;
                    else
                        state.Sync = SyncState.Outdated;
                }
                else
                {
                    // Without a server manifest there is nothing to compare against, so Integrity
                    // below is still computed from the local manifest alone.
                    state.Sync = SyncState.Unknown;
                }

                // Integrity state
                state.Integrity = (_currentManifest == null ? IntegrityState.ManifestMissing : IntegrityState.Valid);

                // Check files if the manifest is valid
                if (_currentManifest != null &&
                    _currentManifest.Files.Values.AsParallel().Any(f => f.GetState(skipHashingVerification) != FileEntry.SyncState.Valid))
                {
                    // A single entry in any state other than Valid marks the whole local copy as
                    // Corrupted.
                    state.Integrity = IntegrityState.Corrupted;
                }
            }

            return state;
        }

        /// <summary>
        /// Builds the list of files that still need downloading and their total size. It returns
        /// null as soon as one URI cannot be built, which UpdateInternal reports as
        /// FileDownloadFailed.
        /// </summary>
        private IList<FileDownloadInfo> GetFileDownloadList(Manifest manifest, out long totalSize)
        {
            var filesCollection = new HashSet<string>();
            var downloadList = new List<FileDownloadInfo>();
            totalSize = 0;

            foreach (var file in manifest.Files.Values)
            {
                // Entries that share one storage path are downloaded and counted only once.
                if (filesCollection.Contains(file._storageFullPath))
                    continue;
                filesCollection.Add(file._storageFullPath);

                // Files already valid on disk are skipped, so an interrupted update resumes with
                // only the missing files.
                if (file.GetState() == FileEntry.SyncState.Valid)
                    continue;

                Uri uri;
                try
                {
                    // Absolute URIs are used as they are; relative ones are resolved against
                    // ManifestUrl by standard URI resolution, so they are relative to the
                    // manifest's location.
                    uri = Uri.IsWellFormedUriString(file.Uri, UriKind.Absolute)
                        ? new Uri(file.Uri, UriKind.Absolute)
                        : new Uri(new Uri(ManifestUrl, UriKind.Absolute), file.Uri);
                }
                catch (UriFormatException ex)
                {
                    LogMessage(LogLevel.Error, "Malformed URI: " + file.Uri);
                    LogMessage(LogLevel.Error, "Aborting download operation...");
                    LogException("DownloadFiles", ex, LogLevel.Error);

                    return null;
                }

                // Filename is only for progress display; an empty string stands in when LocalPath
                // yields no name.
                downloadList.Add(new FileDownloadInfo { StorageFileInfo = file.StorageFileInfo, Uri = uri, Size = file.Size, Filename = Path.GetFileName(file.LocalPath) ?? "" });
                totalSize += file.Size;
            }

            return downloadList;
        }

        /// <summary>
        /// Verifies every entry of the manifest in parallel and fills the second half of the
        /// progress range. Returns true only when no entry is in a faulty state, logging each one
        /// that is.
        /// </summary>
        private bool CheckFiles(Manifest manifest, ref UpdateProgressInfo info, Action<UpdateProgressInfo> progress)
        {
            long numErrors = 0;
            // Copied to a local for the same reason as in DownloadFilesSync: the lambda cannot
            // capture the ref parameter.
            UpdateProgressInfo localInfo = info;
            long checkedBytes = 0;
            // The denominator is the size of all entries, set by UpdateInternal, not just the
            // bytes that were downloaded.
            long totalBytes = Interlocked.Read(ref localInfo.TotalSizeInBytes);

            Parallel.ForEach(manifest.Files, pair =>
            {
                Interlocked.Exchange(ref localInfo.CurrentFilename, pair.Value.StorageFileInfo.Name);
                progress(localInfo);
                var state = pair.Value.GetState();
                Interlocked.Increment(ref localInfo.CheckedFiles);
                // Example: with 80 bytes in total and 20 checked so far, progress is 0.5 + 0.5 *
                // 20/80 = 0.625.
                double currentProgress = 0.5 + 0.5 * Interlocked.Add(ref checkedBytes, pair.Value.Size) / totalBytes;
                Interlocked.Exchange(ref localInfo.Progress, currentProgress);
                progress(localInfo);

                if (state != FileEntry.SyncState.Valid)
                {
                    LogMessage(LogLevel.Error, "File " + pair.Value.LocalPath + " has faulty state: " + state.ToString());
                    Interlocked.Increment(ref numErrors);
                }
            });

            LogMessage(LogLevel.Information, string.Format("Checked {0} files. {1} error(s)", manifest.Files.Count, Interlocked.Read(ref numErrors)));
            info = localInfo;

            return Interlocked.Read(ref numErrors) == 0;
        }

        /// <summary>
        /// Runs UpdateInternal on a background thread, so a pending update does not keep the
        /// process alive. completeCallback receives the result on that thread.
        /// </summary>
        public void UpdateAsync(Action<UpdateStatus> completeCallback, Action<UpdateProgressInfo> progressCallback)
        {
            if (completeCallback == null)
                throw new ArgumentNullException("completeCallback");

            Thread thread = new Thread(ctx =>
            {
                UpdateStatus status = UpdateInternal(progressCallback);
                completeCallback(status);
            })
            { IsBackground = true };

            thread.Start();
        }

        public UpdateStatus UpdateSync(Action<UpdateProgressInfo> progressCallback = null)
        {
            return UpdateInternal(progressCallback);
        }

        /// <summary>
        /// Downloads the manifest, checks local state, downloads and verifies the missing files,
        /// then saves and promotes the manifest. Any failure returns early and leaves the current
        /// manifest and its file on disk untouched.
        /// </summary>
        private UpdateStatus UpdateInternal(Action<UpdateProgressInfo> progressCallback = null)
        {
            // A no-op default lets every later step call the callback without null checks.
            progressCallback = progressCallback ?? (a => { });

            // Held for the whole update, so GetState, rollback and cleanup on other threads wait
            // until it ends.
            lock (_internalStateSyncRoot)
            {
                bool success = DownloadNewManifest();

                if (!success)
                    return UpdateStatus.ManifestDownloadFailed;

                UpdateProgressInfo progressInfo = new UpdateProgressInfo();
                progressInfo.CurrentTask = UpdateProgressInfo.TaskType.Initializing;
                progressInfo.TotalFiles = _pendingManifest.Files.Count;
                // Sums every entry, so CheckFiles can scale progress by bytes checked.
                progressInfo.TotalSizeInBytes = _pendingManifest.Files.Sum(p => p.Value.Size);
                progressInfo.DownloadedBytes = 0;
                progressInfo.CheckedFiles = 0;
                progressInfo.Progress = 0.0;
                progressInfo.CurrentFilename = null;
                progressInfo.TotalBytesToDownload = 0;
                progressInfo.DownloadedFiles = 0;

                progressInfo.CurrentTask = UpdateProgressInfo.TaskType.CheckingLocalFiles;
                progressCallback(progressInfo);
                // Reuses the manifest just downloaded above while the cache window is open, so the
                // server is not asked twice.
                var checkState = GetStateInternal(false);
                if (checkState.Sync == SyncState.Valid && checkState.Integrity == IntegrityState.Valid)
                    return UpdateStatus.AlreadyUpToDate;

                //
                // Download updates
                //
                long totalSize;
                // totalSize is assigned before the null check; it is only meaningful when a list
                // is returned.
                var downloadList = GetFileDownloadList(_pendingManifest, out totalSize);
                progressInfo.TotalBytesToDownload = totalSize;
                if (downloadList == null)
                    return UpdateStatus.FileDownloadFailed;

                progressInfo.TotalFilesToDownload = downloadList.Count;
                progressInfo.CurrentTask = UpdateProgressInfo.TaskType.DownloadingUpdate;
                progressCallback(progressInfo);

                // Download failures stop the update before any verification or manifest change.
                if (!DownloadFilesSync(downloadList, ref progressInfo, progressCallback))
                    return UpdateStatus.FileDownloadFailed;

                //
                // Check all files from new manifest
                //
                progressInfo.CurrentTask = UpdateProgressInfo.TaskType.CheckingDownloadedFiles;
                progressInfo.CurrentFilename = null;
                progressCallback(progressInfo);
                // Verification runs against the pending manifest so that every file it lists, not
                // only the downloaded ones, is confirmed before the manifest is saved.
                if (!CheckFiles(_pendingManifest, ref progressInfo, progressCallback))
                    return UpdateStatus.FileDownloadFailed;

                //
                // All files are downloaded and verified, save manifest
                //
                try
                {
                    // Save temporary files
                    string tmpFile = ManifestStorage.FullName + ".swp";
                    // The new manifest is fully written under a temporary name first, so the old
                    // manifest stays in place until the new one exists on disk.
                    using (BinaryWriter writer = new BinaryWriter(File.Create(tmpFile)))
                        _pendingManifest.Serialize(writer);

                    // Make a backup of the old file
                    if (ManifestStorage.Exists)
                        ManifestStorage.CopyTo(BackupManifestStorage.FullName, true);

                    // Delete existing
                    if (!Directory.Exists(ManifestStorage.Directory.FullName))
                        Directory.CreateDirectory(ManifestStorage.Directory.FullName);
                    // File.Move does not overwrite an existing target, so the old manifest is
                    // removed after its backup copy is made.
                    if (File.Exists(ManifestStorage.FullName))
                        File.Delete(ManifestStorage.FullName);

                    // Move to definitive name
                    File.Move(tmpFile, ManifestStorage.FullName);
                }
                catch (Exception ex)
                {
                    LogException("Update", ex, LogLevel.Error);
                    return UpdateStatus.ManifestFileRotationFailed;
                }

                // The in-memory manifest changes only after the disk rotation succeeded, so both
                // always describe the same state.
                lock (_currentManifestSyncRoot)
                    _currentManifest = _pendingManifest;
                // Clearing the pending slot forces the next state check to download a fresh
                // manifest rather than reuse this one.
                _pendingManifest = null;

                return UpdateStatus.UpdateApplied;
            }
        }

        /// <summary>
        /// Restores the manifest saved before the last update, but only if every file it lists is
        /// still valid on disk. The backup is consumed, so a second call fails until another update
        /// creates a new one.
        /// </summary>
        public bool TryPerformRollback()
        {
            lock (_internalStateSyncRoot)
            {
                if (!BackupManifestStorage.Exists)
                    return false;

                Manifest manifest;
                try
                {
                    using (BinaryReader reader = new BinaryReader(BackupManifestStorage.OpenRead()))
                        manifest = Manifest.Deserialize(reader, this);
                }
                catch (Exception ex)
                {
                    LogException("Failed to deserialize backup manifest", ex, LogLevel.Error);
                    return false;
                }

                // Files removed by DeleteOldFiles would make the old manifest invalid, so rollback
                // is refused rather than leaving a manifest that points at missing data.
                if (manifest.Files.Values.AsParallel().Any(f => f.GetState() != FileEntry.SyncState.Valid))
                    return false;

                try
                {
                    BackupManifestStorage.CopyTo(ManifestStorage.FullName, true);
                    BackupManifestStorage.Delete();
                }
                catch (Exception ex)
                {
                    LogException("TryPerformRollback", ex, LogLevel.Error);
                    return false;
                }

                // The pending manifest is left as it is, so the next GetState may report Outdated
                // against the server again.
                lock (_currentManifestSyncRoot)
                {
                    _currentManifest = manifest;
                }

                return true;
            }
        }

        /// <summary>
        /// Deletes every stored file not referenced by the current manifest, plus the backup
        /// manifest. Files of an older manifest disappear, so a rollback is no longer possible
        /// afterwards.
        /// </summary>
        public void DeleteOldFiles()
        {
            lock (_internalStateSyncRoot)
            {
                lock (_currentManifestSyncRoot)
                {
                    var busyFiles = new HashSet<string>();

                    // Collect files that are currently in use by the assets bundle, they can't
                    // be removed.
                    if (_currentManifest != null)
                    {
                        // Compared by full path, matching the FullName values enumerated below.
                        foreach (var file in _currentManifest.Files.Select(p => p.Value.StorageFileInfo.FullName))
                            busyFiles.Add(file);
                    }

                    // A failed delete, for example a file still open, stops the rest of the pass;
                    // leftovers remain until the next call.
                    try
                    {
                        // Delete all other files
                        LocalFileStorage.EnumerateFiles("*", SearchOption.AllDirectories).AsParallel()
                            .Where(f => !busyFiles.Contains(f.FullName)).ForAll(f => f.Delete());
                    }
                    catch
                    {
                        // It's ok worst case this will be retried later
                    }

                    try
                    {
                        if (BackupManifestStorage.Exists)
                            BackupManifestStorage.Delete();
                    }
                    catch
                    {
                        // It's ok worst case this will be retried later
                    }
                }
            }
        }

        // These functions are useful for unit tests
        static bool _manifestCachingEnabled = true;
        /// <summary>
        /// Turns off reuse of the pending manifest for every instance, so each state check
        /// downloads again.
        /// </summary>
        internal static void DisableManifestCaching() { _manifestCachingEnabled = false; }

        /// <summary>
        /// Downloads new manifest from server and sets _pendingManifest.
        /// 
        /// If false is returned, a download error has occurred and _pendingManifest
        /// is set to null.
        /// </summary>
        /// <returns>True if no error happened, false otherwise</returns>
        private bool DownloadNewManifest()
        {
            // If no new manifest available is cached and no new manifest has been
            // downloaded recently, then download one...
            if (!_manifestCachingEnabled ||
                _pendingManifest == null ||
                !_pendingManifestTtlWatch.IsRunning ||
                _pendingManifestTtlWatch.ElapsedMilliseconds > PendingManifestCacheTTLMs)
            {
                // Shown in the debug log if the download itself throws before any content arrives.
                string content = "<empty>";

                try
                {
                    content = DownloadStringSync(ManifestUrl);

                    // A null result means the HTTP client reported a failure. The pending slot is
                    // cleared, so the next call downloads again whatever the timer says.
                    if (content == null)
                    {
                        LogMessage(LogLevel.Warning, "Failed to download manifest");
                        _pendingManifest = null;
                        return false;
                    }

                    ServerManifest manifest = JsonConvert.DeserializeObject<ServerManifest>(content);

                    // Valid JSON that lacks the files list is treated the same as a failed
                    // download.
                    if (manifest?.Data?.Files == null)
                    {
                        LogMessage(LogLevel.Warning, "Failed to download manifest: Invalid or empty JSON object");
                        LogMessage(LogLevel.Debug, content);
                        _pendingManifest = null;
                        return false;
                    }

                    _pendingManifest = new Manifest(this, manifest);
                    return true;
                }
                catch (Exception ex)
                {
                    LogException("Failed to download manifest", ex, LogLevel.Warning);
                    LogException("Raw content : " + content, ex, LogLevel.Debug);
                    _pendingManifest = null;
                    return false;
                }
                finally
                {
                    // Restarted on success and failure alike. A failure also clears
                    // _pendingManifest, which forces a new download anyway. Example: a download at
                    // 0 ms is reused by a call at 1500 ms and replaced by one at 5000 ms.
                    _pendingManifestTtlWatch.Restart();
                }
            }

            // Reached only when a cached pending manifest is still within the window, so no
            // request is made.
            return true;
        }

        /// <summary>
        /// Writes the type, message and stack trace, then recurses into inner exceptions at the
        /// same level, each block ending with a separator line.
        /// </summary>
        private void LogException(string context, Exception ex, LogLevel level = LogLevel.Error)
        {
            LogMessage(level, string.Format("{0}: {1}: {2}", context, ex.GetType().Name, ex.Message));
            LogMessage(level, ex.StackTrace);

            if (ex.InnerException != null)
                LogException("Inner exception", ex.InnerException, level);

            LogMessage(level, "-----------------------------------");
        }

        /// <summary>
        /// Looks up an asset by its manifest key and returns the storage path of its file. Returns
        /// null when there is no local manifest or the name is unknown. The path is read under the
        /// lock, but nothing stops the file changing afterwards.
        /// </summary>
        public string GetFilePathUnsafe(string assetName)
        {
            lock (_currentManifestSyncRoot)
            {
                if (_currentManifest == null)
                    return null;

                FileEntry file;
                if (!_currentManifest.Files.TryGetValue(assetName, out file))
                    return null;

                return file.StorageFileInfo.FullName;
            }
        }

        public Stream OpenStream(string assetName)
        {
            lock (_currentManifestSyncRoot)
            {
                // The lock is reentrant, so calling GetFilePathUnsafe while holding it is allowed.
                // Opening the file under the same lock keeps the manifest from being swapped
                // between lookup and open.
                string path = GetFilePathUnsafe(assetName);
                return path == null ? null : File.OpenRead(path);
            }
        }

        public string[] GetAssetNames()
        {
            lock (_currentManifestSyncRoot)
            {
                if (_currentManifest == null)
                    return new string[0];
                // Returns each entry's LocalPath, or an empty array when no manifest is loaded.
                return _currentManifest.Files.Select(p => p.Value.LocalPath).ToArray();
            }
        }

        /// <summary>
        /// Copies every file of the current manifest into destDirectory, overwriting existing files
        /// and laying them out by LocalPath. Throws when no manifest is loaded.
        /// </summary>
        public void CopyFilesTo(string destDirectory)
        {
            lock (_currentManifestSyncRoot)
            {
                if (_currentManifest == null)
                    throw new Exception("No local manifest");

                DirectoryInfo destDirInfo = new DirectoryInfo(destDirectory);
                if (!destDirInfo.Exists)
                    destDirInfo.Create();

                // The trailing separator makes the prefix check exact: with root "dest" a file in
                // "dest2" would otherwise match.
                string destRoot = destDirInfo.FullName;
                if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    destRoot += Path.DirectorySeparatorChar;

                foreach (FileEntry file in _currentManifest.Files.Values)
                {
                    FileInfo src = file.StorageFileInfo;
                    FileInfo dst = new FileInfo(Path.Combine(destDirectory, file.LocalPath));

                    // A LocalPath such as "../x" resolves outside the root, fails this check and
                    // is skipped instead of copied.
                    if (!dst.FullName.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        LogMessage(LogLevel.Error, "Skipping file outside destination directory: " + file.LocalPath);
                        continue;
                    }

                    if (dst.Directory != null && !dst.Directory.Exists)
                        dst.Directory.Create();

                    File.Copy(src.FullName, dst.FullName, true);
                }
            }
        }

        /// <summary>
        /// Repeated calls do nothing after the first, so the HTTP client is disposed only once.
        /// </summary>
        bool _disposed;
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            _httpClient.Dispose();
        }
    }
}
