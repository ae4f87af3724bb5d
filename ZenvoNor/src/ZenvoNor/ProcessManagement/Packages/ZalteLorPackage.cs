using System;
using System.IO;
using System.Threading;
using Belsavan.ZalteLor;
using ZenvoNor.HttpServices;
using Utils;
using Utils.Logging;
using LogLevel = Utils.Logging.LogLevel;

namespace ZenvoNor.ProcessManagement.Packages
{
    /// <summary>
    /// Package backed by an ZalteLor reader; assets are read in place or from a copy directory
    /// that is refreshed after each update.
    /// </summary>
    internal class ZalteLorPackage : Package
    {
        private readonly string _name;
        private readonly CustomZaltelorReader _reader;
        private readonly bool _requiresRestart;
        private readonly string _copyFilesDirectory;

        private UpdateProgressInfo _updateInfo;
        private long _updateInfoAvailableFlag;

        private bool _disposed;


        /// <summary>
        /// The copy directory is optional; when it is null, assets are read straight from the
        /// reader's local storage.
        /// </summary>
        public ZalteLorPackage(string name, CustomZaltelorReader reader, bool requiresRestart, string copyFilesDirectory = null)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }


            _name = name;
            _reader = reader;
            _requiresRestart = requiresRestart;
            _copyFilesDirectory = copyFilesDirectory;
        }

        public override string GetAssetFullPath(string assetName)
        {
            string path;
            if (_copyFilesDirectory == null)
            {
                // This path may be null; the null is passed through to the caller after the
                // warning below.
                path = _reader.GetFilePathUnsafe(assetName);
                if (path != null)
                {
                    path = Path.GetFullPath(path);
                }
            }
            else
            {
                path = Path.Combine(_copyFilesDirectory, assetName);
                path = Path.GetFullPath(path);
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                Logger.Log(LogLevel.Warning, "ZalteLor.Reader.UnsafeGetRealPath returned an invalid path: Name={0}, Asset={1}, UsingCopiedFiles={2}", _name, assetName, _copyFilesDirectory != null);
            }

            return path;
        }

        public override string GetStorageDirectory()
        {
            return _copyFilesDirectory ?? _reader.LocalStorageDirectory;
        }

        public override string Name => _name;

        protected override bool UpdateInternal(bool fastCheck)
        {
            // The progress snapshot is cleared first, so status text does not show progress from
            // an earlier update.
            Interlocked.Exchange(ref _updateInfoAvailableFlag, 0);
            Belsavan.ZalteLor.UpdateStatus status;
            // A fast check skips the network whenever the local state is valid and is either
            // synced or waiting to sync; otherwise a full sync runs.
            if (fastCheck)
            {
                var local_state = _reader.GetStateFast();
                switch (local_state.Sync)
                {
                    case SyncState.Outdated:
                        break;
                    case SyncState.Valid:
                        if(local_state.Integrity == IntegrityState.Valid)
                        {
                            return true;
                        }
                        break;
                    case SyncState.Unknown:
                        if(local_state.Integrity == IntegrityState.Valid)
                        {
                            return true;
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            status = _reader.UpdateSync(progressInfo =>
            {
                // The flag is set before the snapshot is written, so a reader can briefly see the
                // flag with an older or null snapshot.
                Interlocked.Exchange(ref _updateInfoAvailableFlag, 1);
                _updateInfo = progressInfo;
            });
            switch (status)
            {
                case Belsavan.ZalteLor.UpdateStatus.ManifestDownloadFailed:
                case Belsavan.ZalteLor.UpdateStatus.FileDownloadFailed:
                case Belsavan.ZalteLor.UpdateStatus.ManifestFileRotationFailed:
                    Logger.Log(LogLevel.Error, "[ZalteLor][" + _name + "] failed: " + status);
                    return false;
                case Belsavan.ZalteLor.UpdateStatus.AlreadyUpToDate:
                case Belsavan.ZalteLor.UpdateStatus.UpdateApplied:
                    Logger.Log(LogLevel.Info, "[ZalteLor][" + _name + "] succeeded: " + status);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            try
            {
                // if this package uses a copied-files directory instead of using the default
                // local storage directory, perform the file copying
                if (_copyFilesDirectory != null)
                {
                    // Copying runs only after a successful sync, so the copy directory never gets
                    // data from a failed update.
                    _reader.CopyFilesTo(_copyFilesDirectory);
                }
            }
            catch(Exception e)
            {
                Logger.Log(LogLevel.Error, "Caught exception while switching to new data in zaltelor package Name={0}, UsingFileCopy={1}:", _name, _copyFilesDirectory);
                Logger.Log(LogLevel.Error, e);
                // Rethrown rather than returned as false, so the caller sees a copy failure as an
                // error and not as an ordinary failed update.
                throw;
            }

            // note this returns True after performing an update
            return true;
        }

        public override UpdateStatus GetUpdateStatus()
        {
            var state = _reader.GetStateFast();

            // Assume that if the manifest is already synced to server, the local data is up to date
            if (state.Sync == SyncState.Valid)
                return UpdateStatus.UpToDate;

            // Otherwise check for update progress
            if (state.Sync == SyncState.Outdated || state.Integrity != IntegrityState.Valid)
                return UpdateStatus.UpdateAvailable;

            // Reached when the server cannot be reached and the integrity is valid.
            return UpdateStatus.Unknown;
        }

        public override IntegrityStatus GetIntegrityStatus(bool fastCheck = false)
        {
            var state = fastCheck ? _reader.GetStateFast() : _reader.GetState();

            switch (state.Integrity)
            {
                case IntegrityState.ManifestMissing:
                    return IntegrityStatus.Unknown;
                case IntegrityState.Corrupted:
                    return IntegrityStatus.Corrupted;
                case IntegrityState.Valid:
                    return IntegrityStatus.Valid;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// A package that needs a restart cannot be updated while its process runs.
        /// </summary>
        public override bool SupportsLiveUpdates => !_requiresRestart;

        protected override string GetCurrentFilename()
        {
            if (Interlocked.Read(ref _updateInfoAvailableFlag) != 1)
                return null;

            return _updateInfo.CurrentFilename;
        }

        protected override string GetUpdateProgressionStatus()
        {
            if (Interlocked.Read(ref _updateInfoAvailableFlag) != 1)
                return "Connecting to server...";

            var sizeStr = UnitsFormatter.FormatBytes(_updateInfo.TotalSizeInBytes);
            var infoStr = "Working";
            switch (_updateInfo.CurrentTask)
            {
                case UpdateProgressInfo.TaskType.Initializing:
                    infoStr = "Initializing...";
                    break;
                case UpdateProgressInfo.TaskType.CheckingLocalFiles:
                    return "Checking local files...";
                case UpdateProgressInfo.TaskType.CheckingDownloadedFiles:
                    infoStr = $"Checking downloaded files... {_updateInfo.CheckedFiles}/{_updateInfo.TotalFiles}";
                    break;
                case UpdateProgressInfo.TaskType.DownloadingUpdate:
                    infoStr = $"Downloading update... {_updateInfo.DownloadedFiles}/{_updateInfo.TotalFilesToDownload}";
                    break;
            }

            // Progress is a fraction, so 0.425 of a 10 MB total shows as "42.5% of 10 MB | ...".
            return $"{_updateInfo.Progress * 100:0.0}% of {sizeStr} | {infoStr}";
        }

        public override void Dispose()
        {
            if(_disposed) { return; }
            _disposed = true;
            _reader?.Dispose();
        }

        /// <summary>
        /// The finalizer is a backstop that logs a missed Dispose and still releases the reader.
        /// </summary>
        ~ZalteLorPackage()
        {
            if (_disposed) { return; }
            Logger.Log(LogLevel.Error, "{0}: Finalized before being disposed", typeof(ZalteLorPackage).FullName);
            Dispose();
        }
    }
}
