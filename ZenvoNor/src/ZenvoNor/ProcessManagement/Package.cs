/*
 * Base class for an updatable set of files that a managed program reads assets and storage from.
 * Subclasses supply the lookups, the update work and the progress text. Update wraps
 * UpdateInternal so that updates of one package run one at a time, raises the flag that IsUpdating
 * exposes while it runs, and reports progress from a background thread.
 */
using System;
using System.Threading;
using Utils;

namespace ZenvoNor.ProcessManagement
{
    public abstract class Package : IDisposable
    {
        private readonly object _updateSyncRoot = new object();
        private long _updatingFlag = 0;
        /// <summary>
        /// True by default so DisposeIfFlagged disposes a package nobody has claimed;
        /// ManagedProcess clears it for the packages it holds.
        /// </summary>
        public bool FlaggedForDisposal = true;

        public enum IntegrityStatus
        {
            Unknown,
            Valid,
            Corrupted
        }

        public enum UpdateStatus
        {
            Unknown,
            UpToDate,
            UpdateAvailable
        }

        public delegate void StatusReportCallback(string progressInfo, string currentFilename);

        public abstract string GetAssetFullPath(string assetName);
        public abstract string GetStorageDirectory();
        public abstract string Name { get; }
        protected abstract bool UpdateInternal(bool fastCheck);
        public abstract UpdateStatus GetUpdateStatus();
        public abstract IntegrityStatus GetIntegrityStatus(bool fastCheck = false);


        public abstract bool SupportsLiveUpdates { get; }
        protected abstract string GetUpdateProgressionStatus();
        protected abstract string GetCurrentFilename();

        public bool IsUpdating
        {
            get
            {
                return Interlocked.Read(ref _updatingFlag) == 1;
            }
        }

        public void DisposeIfFlagged()
        {
            if(FlaggedForDisposal)
            {
                Dispose();
            }
        }

        public bool Update(StatusReportCallback reportStatusCallback, bool fastManifestCheck)
        {
            // A second caller waits on the lock until the running update of this package ends.
            lock (_updateSyncRoot)
            {
                if (Interlocked.CompareExchange(ref _updatingFlag, 1, 0) == 1)
                {
                    return true;
                }

                var runThread = true;
                // Reports progress every 250 ms on a separate thread until the finally block
                // clears runThread; one more report can arrive up to 250 ms after the update ends.
                new SafeThread($"{GetType().Name}::Update (async)", () =>
                {
                    while (runThread)
                    {
                        reportStatusCallback(GetUpdateProgressionStatus(), GetCurrentFilename());
                        Thread.Sleep(250);
                    }

                }).Start();

                bool result;
                try
                {
                    result = UpdateInternal(fastManifestCheck);
                }
                finally
                {
                    // Stops the reporter and clears the flag even when UpdateInternal throws; the
                    // exception then propagates.
                    runThread = false;
                    Interlocked.Exchange(ref _updatingFlag, 0);
                }

                return result;
            }
        }

        protected Package()
        {

        }

        public abstract void Dispose();
    }
}
