using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FileCacheServiceAgent.Update;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;

namespace FileCacheServiceAgent.Administration
{
    /// <summary>
    /// Holds the service configuration (kept as XML in the data folder) and the caching state, and
    /// answers the remote administration object and the update object's state checks.
    /// </summary>
    public class AdministrationManager : IAdministrationObserver, IPublicAdministrationObserver
    {
        private const string FullClassName = "FileCacheServiceAgent.Administration.AdministrationManager";
        private const string ConfigurationFileName = "FileCacheServiceAgentConfiguration.xml";
        private const string CachingDisabledFileName = "CachingDisabled";
        private const int TestHeadTimeoutSeconds = 30;

        private static AdministrationManager _instance;
        private readonly IMspLog _log = new MspLogT<MspLogTypeFileCacheServiceAgent>();
        private readonly object _lock = new object();
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(FileCacheServiceAgentConfiguration));
        private FileCacheServiceAgentConfiguration _configuration;
        private volatile bool _relocationInProgress;
        private volatile bool _neededFilesUpdateInProgress;
        private bool? _setNewCacheLocation;
        private string _setNewCacheLocationMessage = string.Empty;
        private bool _cacheAllocationChanged;
        private string _cacheAllocationChangedMessage = string.Empty;
        private int _cachedFilesDeleted;
        private ulong _cacheDeletedInBytes;

        public static AdministrationManager Instance() => _instance ?? (_instance = new AdministrationManager());

        /// <summary>
        /// Where the service keeps its configuration and, by default, its caches: the appSettings
        /// key FileCacheServiceAgent.DataLocation, else CommonApplicationData\TelriLin\FileCacheServiceAgent.
        /// </summary>
        public string DataLocation { get; }

        private AdministrationManager()
        {
            DataLocation = ConfigurationManager.AppSettings["FileCacheServiceAgent.DataLocation"];
            if (string.IsNullOrEmpty(DataLocation))
                DataLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelriLin", "FileCacheServiceAgent");
            Directory.CreateDirectory(DataLocation);
            _configuration = LoadConfiguration() ?? new FileCacheServiceAgentConfiguration
            {
                CacheLocation = Path.Combine(DataLocation, "cache"),
                CacheSizeInMBs = 10240,
                SendCacheLocation = Path.Combine(DataLocation, "sendCache"),
                SendCacheSizeInMBs = 100,
                SisServerUrl = string.Empty,
                Proxy = string.Empty,
                ProxyCacheService = string.Empty,
                CanBypassProxyCacheService = true,
            };
            ApplyLogLevel(_configuration.LogLevel);
        }

        /// <summary>
        /// Sets the level of the service's log: 1 Error, 2 Warning, 3 Info, 4 Debug (the levels
        /// that the diagnostic tool offers); other values leave it as it is.
        /// </summary>
        private static void ApplyLogLevel(int logLevel)
        {
            Level[] levels = { Level.Error, Level.Warn, Level.Info, Level.Debug };
            if (logLevel < 1 || logLevel > levels.Length)
                return;
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(MspLog).Assembly);
            hierarchy.Root.Level = levels[logLevel - 1];
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }

        private string ConfigurationFile => Path.Combine(DataLocation, ConfigurationFileName);

        private FileCacheServiceAgentConfiguration LoadConfiguration()
        {
            try
            {
                if (File.Exists(ConfigurationFile))
                    using (var stream = File.OpenRead(ConfigurationFile))
                        return (FileCacheServiceAgentConfiguration)_serializer.Deserialize(stream);
            }
            catch (Exception e)
            {
                _log.Error($"{FullClassName}.LoadConfiguration => cannot read {ConfigurationFile}", e);
            }
            return null;
        }

        private void SaveConfiguration(FileCacheServiceAgentConfiguration configuration)
        {
            using (var stream = File.Create(ConfigurationFile))
                _serializer.Serialize(stream, configuration);
        }

        public FileCacheServiceAgentConfiguration Configuration
        {
            get { lock (_lock) return _configuration; }
        }

        #region IAdministrationObserver

        public bool IsConfigurationPresent() => File.Exists(ConfigurationFile);

        public IFileCacheServiceAgentConfiguration GetConfiguration() => Configuration;

        /// <summary>
        /// Saves the configuration. A new cache location is moved to in the background, while
        /// callers get CachingRelocationException; a smaller cache size deletes the oldest files.
        /// </summary>
        public bool SetConfiguration(IFileCacheServiceAgentConfiguration configuration, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (configuration == null || string.IsNullOrWhiteSpace(configuration.CacheLocation))
            {
                errorMessage = "The cache location is missing.";
                return false;
            }
            if (_relocationInProgress)
            {
                errorMessage = "The cache is being relocated.";
                return false;
            }
            var newConfiguration = new FileCacheServiceAgentConfiguration();
            foreach (var property in typeof(IFileCacheServiceAgentConfiguration).GetProperties())
                property.SetValue(newConfiguration, property.GetValue(configuration));
            if (string.IsNullOrEmpty(newConfiguration.SendCacheLocation))
                newConfiguration.SendCacheLocation = Path.Combine(DataLocation, "sendCache");

            ulong oldCacheSize;
            lock (_lock)
            {
                oldCacheSize = _configuration.CacheSizeInMBs;
                try
                {
                    if (!string.Equals(Path.GetFullPath(_configuration.CacheLocation), Path.GetFullPath(newConfiguration.CacheLocation), StringComparison.OrdinalIgnoreCase))
                    {
                        _relocationInProgress = true;
                        string oldLocation = _configuration.CacheLocation;
                        Task.Run(() => RelocateCache(oldLocation, newConfiguration));
                        return true;
                    }
                    SaveConfiguration(newConfiguration);
                    _configuration = newConfiguration;
                    ApplyLogLevel(newConfiguration.LogLevel);
                }
                catch (Exception e)
                {
                    _log.Error($"{FullClassName}.SetConfiguration => failed", e);
                    errorMessage = e.Message;
                    return false;
                }
            }
            if (oldCacheSize != newConfiguration.CacheSizeInMBs)
                ApplyCacheSize();
            return true;
        }

        /// <summary>
        /// Stops caching, moves the cached files and the cache index to the new location, then
        /// starts caching there. On failure the old location stays in use.
        /// </summary>
        private void RelocateCache(string oldLocation, FileCacheServiceAgentConfiguration newConfiguration)
        {
            string newLocation = newConfiguration.CacheLocation;
            _log.Info($"{FullClassName}.RelocateCache => moving the cache from {oldLocation} to {newLocation}");
            try
            {
                UpdateManager.Instance().Stop();
                if (Directory.Exists(oldLocation))
                {
                    foreach (string file in Directory.GetFiles(oldLocation, "*", SearchOption.AllDirectories))
                    {
                        string target = Path.Combine(newLocation, file.Substring(oldLocation.Length).TrimStart(Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target, true);
                    }
                    string index = Path.Combine(newLocation, CacheMetaData.MetaDataFileName);
                    if (File.Exists(index))
                        File.WriteAllText(index, File.ReadAllText(index).Replace(oldLocation, newLocation));
                    Directory.Delete(oldLocation, true);
                }
                lock (_lock)
                {
                    SaveConfiguration(newConfiguration);
                    _configuration = newConfiguration;
                }
                ApplyLogLevel(newConfiguration.LogLevel);
                _setNewCacheLocation = true;
                _setNewCacheLocationMessage = "Cache moved to " + newLocation;
            }
            catch (Exception e)
            {
                _log.Error($"{FullClassName}.RelocateCache => failed", e);
                _setNewCacheLocation = false;
                _setNewCacheLocationMessage = e.Message;
            }
            finally
            {
                if (IsCachingEnabled())
                    UpdateManager.Instance().Start();
                _relocationInProgress = false;
            }
            ApplyCacheSize();
        }

        /// <summary>
        /// Deletes the oldest cached files until the cache fits its allocation.
        /// </summary>
        private void ApplyCacheSize()
        {
            UpdateManager.Instance().TrimCache(Configuration.CacheSizeInMBs * 1024 * 1024, out int deletedFiles, out ulong deletedBytes);
            _cacheAllocationChanged = true;
            _cachedFilesDeleted = deletedFiles;
            _cacheDeletedInBytes = deletedBytes;
            _cacheAllocationChangedMessage = $"Cache allocation set to {Configuration.CacheSizeInMBs} MB; {deletedFiles} file(s) deleted.";
        }

        public bool IsCachingEnabled() => !File.Exists(Path.Combine(DataLocation, CachingDisabledFileName));

        public bool EnableCaching(bool enable, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                string cachingDisabledFile = Path.Combine(DataLocation, CachingDisabledFileName);
                if (enable)
                {
                    File.Delete(cachingDisabledFile);
                    UpdateManager.Instance().EnableCaching();
                }
                else
                {
                    File.WriteAllText(cachingDisabledFile, DateTime.Now.ToString("s"));
                    UpdateManager.Instance().DisableCachingAsync();
                }
                return true;
            }
            catch (Exception e)
            {
                _log.Error($"{FullClassName}.EnableCaching({enable}) => failed", e);
                errorMessage = e.Message;
                return false;
            }
        }

        public void GetStatistics(out bool cacheLocationPresent, out string cacheLocationMessage, out bool? setNewCacheLocation, out string setNewCacheLocationMessage, out ulong totalFiles, out ulong failedToCacheFiles, out ulong usedCacheSizeInBytes, out bool cacheFull, out ulong allocatedCacheSizeInMBs, out bool cacheAllocationChanged, out string cacheAllocationChangedMessage, out int cachedFilesDeleted, out ulong cacheDeletedInBytes)
        {
            var configuration = Configuration;
            cacheLocationPresent = !IsCacheLocationNotPresent();
            cacheLocationMessage = (cacheLocationPresent ? "Cache location present: " : "Cache location not present: ") + configuration.CacheLocation;
            setNewCacheLocation = _setNewCacheLocation;
            setNewCacheLocationMessage = _setNewCacheLocationMessage;
            UpdateManager.Instance().GetCounts(out totalFiles, out failedToCacheFiles, out usedCacheSizeInBytes);
            allocatedCacheSizeInMBs = configuration.CacheSizeInMBs;
            cacheFull = usedCacheSizeInBytes >= allocatedCacheSizeInMBs * 1024 * 1024;
            cacheAllocationChanged = _cacheAllocationChanged;
            cacheAllocationChangedMessage = _cacheAllocationChangedMessage;
            cachedFilesDeleted = _cachedFilesDeleted;
            cacheDeletedInBytes = _cacheDeletedInBytes;
        }

        public void RunHealthCheck()
        {
            CacheMetaData.RepairCacheMetaData(Configuration.CacheLocation, false, _log, out bool xmlIsCorrupt);
            if (xmlIsCorrupt)
                _log.Error($"{FullClassName}.RunHealthCheck => the cache index is corrupt");
        }

        /// <summary>
        /// Fetches the details of the shared components from the SIS server and submits each
        /// component's file to the cache.
        /// </summary>
        public void QueueNeededFileDownload()
        {
            if (_neededFilesUpdateInProgress)
                return;
            _neededFilesUpdateInProgress = true;
            Task.Run(() =>
            {
                try
                {
                    UpdateManager.Instance().QueueSharedComponents(Configuration.SisServerUrl);
                }
                finally
                {
                    _neededFilesUpdateInProgress = false;
                }
            });
        }

        public void QueueFailedDownloads() => UpdateManager.Instance().QueueFailedDownloads();

        #endregion

        #region IPublicAdministrationObserver

        public bool IsCachingRelocationInProgress() => _relocationInProgress;

        public bool IsNeededFilesUpdateInProgress() => _neededFilesUpdateInProgress;

        public bool IsCacheLocationNotPresent() => !Directory.Exists(Configuration.CacheLocation);

        #endregion

        #region Settings read by the downloaders

        public int GetTestHeadTimeout() => TestHeadTimeoutSeconds;

        public IWebProxy GetConfigurationProxy()
        {
            string proxy = Configuration.Proxy;
            return string.IsNullOrWhiteSpace(proxy) ? null : new WebProxy(proxy);
        }

        public string GetProxyCacheService() => Configuration.ProxyCacheService;

        public bool GetCanBypassProxyCacheService() => Configuration.CanBypassProxyCacheService;

        public int BypassProxyCacheServiceTimeoutSeconds() => Configuration.BypassProxyCacheServiceTimeoutSeconds;

        #endregion
    }
}
