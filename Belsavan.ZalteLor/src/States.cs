namespace Belsavan.ZalteLor
{
    /// <summary>
    /// Whether the local manifest is the one the server gives now; Unknown when the server cannot
    /// be reached.
    /// </summary>
    public enum SyncState
    {
        Valid,
        Outdated,
        Unknown
    }

    /// <summary>
    /// Whether the files of the local manifest are all present with their size and md5.
    /// </summary>
    public enum IntegrityState
    {
        Valid,
        Corrupted,
        ManifestMissing
    }

    public enum UpdateStatus
    {
        AlreadyUpToDate,
        UpdateApplied,
        ManifestDownloadFailed,
        FileDownloadFailed,
        ManifestFileRotationFailed
    }

    public enum LogLevel
    {
        Error,
        Warning,
        Information,
        Debug
    }

    /// <summary>
    /// Progress of one update, copied to the progress callback at each step; Progress goes from 0
    /// to 0.5 while downloading and from 0.5 to 1 while checking.
    /// </summary>
    public struct UpdateProgressInfo
    {
        public enum TaskType
        {
            Initializing,
            CheckingLocalFiles,
            DownloadingUpdate,
            CheckingDownloadedFiles
        }

        public TaskType CurrentTask;
        public string CurrentFilename;
        public double Progress;
        public int TotalFiles;
        public long TotalSizeInBytes;
        public int TotalFilesToDownload;
        public long TotalBytesToDownload;
        public long DownloadedFiles;
        public long DownloadedBytes;
        public long CheckedFiles;
    }
}
