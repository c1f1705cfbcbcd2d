namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// What the service attaches behind its remote administration object.
    /// </summary>
    public interface IAdministrationObserver
    {
        bool IsConfigurationPresent();
        IFileCacheServiceAgentConfiguration GetConfiguration();
        bool SetConfiguration(IFileCacheServiceAgentConfiguration configuration, out string errorMessage);
        bool IsCachingEnabled();
        bool EnableCaching(bool enable, out string errorMessage);
        void GetStatistics(out bool cacheLocationPresent, out string cacheLocationMessage, out bool? setNewCacheLocation, out string setNewCacheLocationMessage, out ulong totalFiles, out ulong failedToCacheFiles, out ulong usedCacheSizeInBytes, out bool cacheFull, out ulong allocatedCacheSizeInMBs, out bool cacheAllocationChanged, out string cacheAllocationChangedMessage, out int cachedFilesDeleted, out ulong cacheDeletedInBytes);
        void RunHealthCheck();
        void QueueNeededFileDownload();
        void QueueFailedDownloads();
    }
}
