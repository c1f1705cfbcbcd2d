/*
 * Forwards administration requests for the file cache service to a server-side Administration
 * object, reached through .NET Remoting at a fixed IPC address. Each public call builds a fresh
 * proxy with Activator.GetObject and passes its arguments and out values straight through, so no
 * state is kept between calls. The obsolete configuration overloads sit on top of the object-based
 * calls. Reads fetch the configuration object and unpack its properties. Writes fetch the current
 * object first, overwrite the given properties and send the whole object back.
 */
using System;
using TelriLin.Contracts.FileCacheServiceAgent;
using System.Runtime.Remoting;
using FileCacheServiceAgent.Administration;
using FileCacheServiceAgent;
using ServerAdministration = global::FileCacheServiceAgent.Administration.Administration;

namespace FileCacheServiceAgent.Administration.Client
{
    /// <summary>
    /// Holds no fields, so instances are interchangeable and each method stands alone.
    /// </summary>
    public class Administration : IAdministration
    {

        /// <summary>
        ///     Ping the service to find out if the service is up.
        /// </summary>
        public void Hello()
        {
            // Activator.GetObject only builds a proxy for the well-known object at the URI; the
            // service is first contacted when a method is invoked on that proxy.
            ServerAdministration administration = (ServerAdministration)Activator.GetObject(typeof(ServerAdministration), GetConnectionString());

            // Hello returns nothing, so the only signal is whether this call returns or throws.
            administration.Hello();
        }

        /// <summary>
        ///     Check if the Cache Service configuration exists. 
        /// </summary>
        public bool IsConfigurationPresent()
        {
            ServerAdministration administration = (ServerAdministration)Activator.GetObject(typeof(ServerAdministration), GetConnectionString());
            return administration.IsConfigurationPresent();
        }

        /// <summary>
        ///     Get the current configuration for the cache agent.
        /// </summary>
        [Obsolete("This method is obsolete, use IConfiguration GetConfiguration() method instead")]
        public void GetConfiguration(out string cacheLocation, out ulong cacheSize, out int logLevel, out string proxy, out string sisServerUrl, out string applianceVersion, out string hostApplication)
        {
            string proxyCacheService;
            bool canBypassProxyCacheService;
            int bypassProxyCacheServiceTimeoutSeconds;

            // The three proxy cache service outputs are received into locals and dropped, so this
            // overload keeps its signature while reusing the full unpacking.
            GetConfiguration(out cacheLocation, out cacheSize, out logLevel, out proxy, out sisServerUrl, out applianceVersion, out hostApplication, out proxyCacheService, out canBypassProxyCacheService, out bypassProxyCacheServiceTimeoutSeconds);
        }

        [Obsolete("This method is obsolete, use IConfiguration GetConfiguration() method instead")]
        public void GetConfiguration(out string cacheLocation, out ulong cacheSize, out int logLevel, out string proxy, out string sisServerUrl, out string applianceVersion, out string hostApplication, out string proxyCacheService, out bool canBypassProxyCacheService, out int bypassProxyCacheServiceTimeoutSeconds)
        {
            // There is one remote fetch, and every out value below is read from this same object,
            // so all ten come from one returned configuration.
            IFileCacheServiceAgentConfiguration configuration = this.GetConfiguration();

            cacheLocation = configuration.CacheLocation;
            cacheSize = configuration.CacheSizeInMBs;
            logLevel = configuration.LogLevel;
            proxy = configuration.Proxy;
            sisServerUrl = configuration.SisServerUrl;
            applianceVersion = configuration.ApplianceVersion;
            hostApplication = configuration.HostApplication;
            proxyCacheService = configuration.ProxyCacheService;
            canBypassProxyCacheService = configuration.CanBypassProxyCacheService;
            bypassProxyCacheServiceTimeoutSeconds = configuration.BypassProxyCacheServiceTimeoutSeconds;
        }

        public IFileCacheServiceAgentConfiguration GetConfiguration()
        {
            ServerAdministration administration = (ServerAdministration)Activator.GetObject(typeof(ServerAdministration), GetConnectionString());
            return administration.GetConfiguration();
        }

        /// <summary>
        ///     Set the configuration for the cache agent.
        /// </summary>
        /// <returns>
        ///     If successfull return true.
        ///     If operation fails return false and the errorMessage would contain the details about the failure.
        /// </returns>
        [Obsolete("This method is obsolete, use bool SetConfiguration(IConfiguration, out string) method instead")]
        public bool SetConfiguration(string cacheLocation, ulong cacheSize, int logLevel, string proxy, string sisServerUrl, string applianceVersion, string hostApplication, out string errorMessage)
        {
            // Callers of this older overload never pass the proxy cache service settings, so the
            // ones the service has are kept.
            IFileCacheServiceAgentConfiguration configuration = this.GetConfiguration();
            // If the fetch returns null, the fallbacks true and 0 only satisfy the non-nullable
            // parameters. The private overload then rejects the null configuration and returns
            // false without calling the service again.
            return this.SetConfiguration(configuration, cacheLocation, cacheSize, logLevel, proxy, sisServerUrl, applianceVersion, hostApplication, configuration?.ProxyCacheService, configuration?.CanBypassProxyCacheService ?? true, configuration?.BypassProxyCacheServiceTimeoutSeconds ?? 0, out errorMessage);
        }

        [Obsolete("This method is obsolete, use bool SetConfiguration(IConfiguration, out string) method instead")]
        public bool SetConfiguration(string cacheLocation, ulong cacheSize, int logLevel, string proxy, string sisServerUrl, string applianceVersion, string hostApplication, string proxyCacheService, bool canBypassProxyCacheService, int bypassProxyCacheServiceTimeoutSeconds, out string errorMessage)
        {
            // The current configuration is fetched first, so any properties of the object beyond
            // these ten parameters go back to the service as they were returned.
            return this.SetConfiguration(this.GetConfiguration(), cacheLocation, cacheSize, logLevel, proxy, sisServerUrl, applianceVersion, hostApplication, proxyCacheService, canBypassProxyCacheService, bypassProxyCacheServiceTimeoutSeconds, out errorMessage);
        }

        /// <summary>
        /// Overwrites ten properties on the fetched object in place and submits it. A normal path
        /// therefore makes two remote calls: the caller's fetch and the set here.
        /// </summary>
        private bool SetConfiguration(IFileCacheServiceAgentConfiguration configuration, string cacheLocation, ulong cacheSize, int logLevel, string proxy, string sisServerUrl, string applianceVersion, string hostApplication, string proxyCacheService, bool canBypassProxyCacheService, int bypassProxyCacheServiceTimeoutSeconds, out string errorMessage)
        {
            if (configuration == null)
            {
                // Nothing is sent to the service on this path; errorMessage must still be assigned
                // because out parameters need a value on every return.
                errorMessage = "The service returned no configuration to change";
                return false;
            }
            configuration.CacheLocation = cacheLocation;
            configuration.CacheSizeInMBs = cacheSize;
            configuration.LogLevel = logLevel;
            configuration.Proxy = proxy;
            configuration.SisServerUrl = sisServerUrl;
            configuration.ApplianceVersion = applianceVersion;
            configuration.HostApplication = hostApplication;
            configuration.ProxyCacheService = proxyCacheService;
            configuration.CanBypassProxyCacheService = canBypassProxyCacheService;
            configuration.BypassProxyCacheServiceTimeoutSeconds = bypassProxyCacheServiceTimeoutSeconds;
           
            // Success and errorMessage come straight from the server's SetConfiguration; this
            // client adds no checks on the values.
            return this.SetConfiguration(configuration, out errorMessage);
        }

        public bool SetConfiguration(IFileCacheServiceAgentConfiguration configuration, out string errorMessage)
        {
            ServerAdministration administration = (ServerAdministration)Activator.GetObject(typeof(ServerAdministration), GetConnectionString());
            return administration.SetConfiguration(configuration, out errorMessage);
        }

        /// <summary>
        ///     Check if caching is enabled.
        /// </summary>
        public bool IsCachingEnabled()
        {
            ServerAdministration administration = (ServerAdministration)Activator.GetObject(typeof(ServerAdministration), GetConnectionString());
            return administration.IsCachingEnabled();
        }

        /// <summary>
        ///     Enable\Disable caching.
        /// </summary>
        /// <param name="enable">true to enable caching, false to disable caching.</param>
        /// <param name="errorMessage">Will contain the error message if there is a failure to enable or disable caching.</param>
        public bool EnableCaching(bool enable, out string errorMessage)
        {
            ServerAdministration administration = (ServerAdministration)Activator.GetObject(typeof(ServerAdministration), GetConnectionString());
            // The flag is passed unchanged, and whether the change took effect is reported only
            // through the server's returned bool and errorMessage.
            return administration.EnableCaching(enable, out errorMessage);
        }

        public void GetStatistics(out bool cacheLocationPresent, out string cacheLocationMessage, out bool? setNewCacheLocation, out string setNewCacheLocationMessage, out ulong totalFiles, out ulong failedToCacheFiles, out ulong usedCacheSizeInBytes, out bool cacheFull, out ulong allocatedCacheSizeInMBs, out bool cacheAllocationChanged, out string cacheAllocationChangedMessage, out int cachedFilesDeleted, out ulong cacheDeletedInBytes)
        {
            ServerAdministration administration = (ServerAdministration)Activator.GetObject(typeof(ServerAdministration), GetConnectionString());
            
            // All thirteen values are filled by this single remote call and are not altered here;
            // setNewCacheLocation is nullable.
            administration.GetStatistics(out cacheLocationPresent, out cacheLocationMessage, out setNewCacheLocation, out setNewCacheLocationMessage, out totalFiles, out failedToCacheFiles, out usedCacheSizeInBytes, out cacheFull, out allocatedCacheSizeInMBs, out cacheAllocationChanged, out cacheAllocationChangedMessage, out cachedFilesDeleted, out cacheDeletedInBytes);
        }

        private string GetConnectionString()
        {
            // The ipc scheme selects the .NET Remoting IPC channel. Every method connects to this
            // address, so changing this one string moves all calls to another endpoint.
            return "ipc://CacheService/Administration";
        }
    }
}
