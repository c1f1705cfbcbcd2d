namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// Settings of the File Cache Service Agent.
    /// </summary>
    public interface IFileCacheServiceAgentConfiguration
    {
        string ApplianceVersion { get; set; }
        string HostApplication { get; set; }
        string CacheLocation { get; set; }
        ulong CacheSizeInMBs { get; set; }
        string SendCacheLocation { get; set; }
        ulong SendCacheSizeInMBs { get; set; }
        string SisServerUrl { get; set; }
        int LogLevel { get; set; }
        string Proxy { get; set; }
        string ProxyCacheService { get; set; }
        bool CanBypassProxyCacheService { get; set; }
        int BypassProxyCacheServiceTimeoutSeconds { get; set; }
    }
}
