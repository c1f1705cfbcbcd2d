using System;

namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// Administration of the File Cache Service Agent as its client library offers it.
    /// </summary>
    public interface IAdministration
    {
        void Hello();
        bool IsConfigurationPresent();
        [Obsolete("This method is obsolete, use IConfiguration GetConfiguration() method instead")]
        void GetConfiguration(out string cacheLocation, out ulong cacheSize, out int logLevel, out string proxy, out string sisServerUrl, out string applianceVersion, out string hostApplication);
        [Obsolete("This method is obsolete, use IConfiguration GetConfiguration() method instead")]
        void GetConfiguration(out string cacheLocation, out ulong cacheSize, out int logLevel, out string proxy, out string sisServerUrl, out string applianceVersion, out string hostApplication, out string proxyCacheService, out bool canBypassProxyCacheService, out int bypassProxyCacheServiceTimeoutSeconds);
        IFileCacheServiceAgentConfiguration GetConfiguration();
        [Obsolete("This method is obsolete, use bool SetConfiguration(IConfiguration, out string) method instead")]
        bool SetConfiguration(string cacheLocation, ulong cacheSize, int logLevel, string proxy, string sisServerUrl, string applianceVersion, string hostApplication, out string errorMessage);
        [Obsolete("This method is obsolete, use bool SetConfiguration(IConfiguration, out string) method instead")]
        bool SetConfiguration(string cacheLocation, ulong cacheSize, int logLevel, string proxy, string sisServerUrl, string applianceVersion, string hostApplication, string proxyCacheService, bool canBypassProxyCacheService, int bypassProxyCacheServiceTimeoutSeconds, out string errorMessage);
        bool SetConfiguration(IFileCacheServiceAgentConfiguration configuration, out string errorMessage);
        bool IsCachingEnabled();
        bool EnableCaching(bool enable, out string errorMessage);
        void GetStatistics(out bool cacheLocationPresent, out string cacheLocationMessage, out bool? setNewCacheLocation, out string setNewCacheLocationMessage, out ulong totalFiles, out ulong failedToCacheFiles, out ulong usedCacheSizeInBytes, out bool cacheFull, out ulong allocatedCacheSizeInMBs, out bool cacheAllocationChanged, out string cacheAllocationChangedMessage, out int cachedFilesDeleted, out ulong cacheDeletedInBytes);
    }
}
