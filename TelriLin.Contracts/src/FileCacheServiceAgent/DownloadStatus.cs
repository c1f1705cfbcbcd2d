namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// Result of a download from the File Cache Service Agent. The callers spell some statuses
    /// in more than one way; each alias means the same status.
    /// </summary>
    public enum DownloadStatus
    {
        Success,
        Fail,
        AgentBusy,
        CachingLocationNotPresent,
        DestinationFileAlreadyExists,
        DownloadHashCheckFailed,
        InvalidDirectory,
        InvalidLocation,
        UrlNoLongerAvailable,
        FAILED_VERIFY_MD5_HASH,
        FAILED_TIMEDOUT,

        Failed = Fail,
        FAILED_WITH_FILENOTFOUND = Fail,
        FailedChecksum = DownloadHashCheckFailed,
        FAILED_VERIFY_FILE_HASH = DownloadHashCheckFailed,
        CachingRelocationInProgress = UrlNoLongerAvailable,
        NeededFileIsUpdating = AgentBusy,
        InvalidCacheLocation = InvalidLocation,
        ProbeCacheLocationNotPresent = CachingLocationNotPresent,
        DestinationNotAvailable = InvalidDirectory,
        CannotDeleteExistingFile = DestinationFileAlreadyExists,
    }
}
