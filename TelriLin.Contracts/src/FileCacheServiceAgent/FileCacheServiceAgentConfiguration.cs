/*
 * Serializable settings implementing IFileCacheServiceAgentConfiguration. It holds cache and
 * send-cache locations with sizes in megabytes, a server URL, the log level, a proxy, and a proxy
 * cache service. A flag controls whether that service may be bypassed, and a value gives the
 * bypass timeout in seconds.
 */
using System;

namespace TelriLin.Contracts.FileCacheServiceAgent
{
    [Serializable]
    public class FileCacheServiceAgentConfiguration : IFileCacheServiceAgentConfiguration
    {
        public string ApplianceVersion { get; set; }
        public string HostApplication { get; set; }
        public string CacheLocation { get; set; }
        public ulong CacheSizeInMBs { get; set; }
        public string SendCacheLocation { get; set; }
        public ulong SendCacheSizeInMBs { get; set; }
        public string SisServerUrl { get; set; }
        public int LogLevel { get; set; }
        public string Proxy { get; set; }
        public string ProxyCacheService { get; set; }
        public bool CanBypassProxyCacheService { get; set; }
        public int BypassProxyCacheServiceTimeoutSeconds { get; set; }
    }
}
