using System;
using System.IO;
using AutomationManager.Common.Helpers;
using AutomationManager.Common.Models;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Common.Results;
using AutomationManager.Engine.Instances;
using AutomationManager.Logging;

namespace AutomationManager.RpcServerApiWrapper
{
    /// <summary>
    /// The engine that the handlers share: one loaded version at a time, with the configuration it
    /// was initialized with. Versions are the folders under the engine base path.
    /// </summary>
    public class EngineContext
    {
        private readonly object _sync = new object();
        private readonly Log _log = new Log("EngineContext");
        private readonly IInstanceProvider _instanceProvider;

        public EngineContext()
            : this(new InstanceProvider())
        {
        }

        internal EngineContext(IInstanceProvider instanceProvider)
        {
            _instanceProvider = instanceProvider;
        }

        /// <summary>
        /// Null before AM.Initialize and after AM.Shutdown.
        /// </summary>
        internal IAutomationManagerInstance Instance { get; private set; }

        private AutomationManagerConfiguration Configuration { get; set; }

        /// <summary>
        /// The loaded version, or this wrapper's own version (the one the service deploys) when
        /// none is loaded.
        /// </summary>
        public NormalizedVersion CurrentVersion =>
            Instance?.Version ?? new NormalizedVersion(typeof(EngineContext).Assembly.GetName().Version);

        /// <summary>
        /// The highest version folder under the engine base path, or null when there is none.
        /// </summary>
        public NormalizedVersion GetLatestVersion()
        {
            NormalizedVersion latest = null;
            if (!Directory.Exists(PathHelper.AutomationManagerEngineBasePath))
            {
                return null;
            }

            foreach (var directory in Directory.EnumerateDirectories(PathHelper.AutomationManagerEngineBasePath))
            {
                // Folder names that are no version, or are written unlike Version.ToString(), are skipped.
                if (Version.TryParse(Path.GetFileName(directory), out var version) && version.ToString() == Path.GetFileName(directory))
                {
                    var candidate = new NormalizedVersion(version);
                    if (latest == null || latest < candidate)
                    {
                        latest = candidate;
                    }
                }
            }

            return latest;
        }

        /// <summary>
        /// Loads configuration.StartupVersion (unloading another loaded version) and initializes it.
        /// </summary>
        public AutomationManagerResponse Initialize(AutomationManagerConfiguration configuration)
        {
            lock (_sync)
            {
                if (Instance != null && Instance.Version != configuration.StartupVersion)
                {
                    Shutdown();
                }

                if (Instance == null)
                {
                    Instance = _instanceProvider.Create(configuration.StartupVersion);
                }

                Configuration = configuration;
                return Instance.Initialize(configuration);
            }
        }

        /// <summary>
        /// Initializes the loaded version again, with a new configuration string.
        /// </summary>
        public AutomationManagerResponse UpdateConfiguration(string configString)
        {
            lock (_sync)
            {
                var instance = GetInstance();
                Configuration.ConfigString = configString;
                return instance.Initialize(Configuration);
            }
        }

        /// <summary>
        /// Switches to the latest version folder when it is newer than the loaded one. The old
        /// version is shut down and its files deleted once the new one has initialized; a new one
        /// that fails is unloaded and its files kept.
        /// </summary>
        public AutomationManagerResponse Upgrade()
        {
            lock (_sync)
            {
                var current = GetInstance();
                var latest = GetLatestVersion();
                if (latest == null || !(current.Version < latest))
                {
                    _log.InfoFormat("No version newer than {0} found", current.Version);
                    return AutomationManagerResponse.Successful;
                }

                _log.InfoFormat("Upgrading from {0} to {1}", current.Version, latest);
                var upgraded = _instanceProvider.Create(latest);
                Configuration.StartupVersion = latest;
                var response = upgraded.Initialize(Configuration);
                if (response.ResultCode != ResultCodes.OK)
                {
                    _log.ErrorFormat("Version {0} failed to initialize ({1}); staying on {2}", latest, response.ResultCode, current.Version);
                    upgraded.UnloadWithoutDeletingFiles();
                    Configuration.StartupVersion = current.Version;
                    return response;
                }

                Instance = upgraded;
                current.Shutdown();
                current.Unload();
                new UpgradeConfigManager().SaveVersion(latest.ToString());
                return response;
            }
        }

        /// <summary>
        /// Stops the loaded version's policies and unloads it, keeping its files.
        /// </summary>
        public AutomationManagerResponse Shutdown()
        {
            lock (_sync)
            {
                if (Instance == null)
                {
                    return AutomationManagerResponse.Successful;
                }

                var response = Instance.Shutdown();
                Instance.UnloadWithoutDeletingFiles();
                Instance = null;
                return response;
            }
        }

        internal IAutomationManagerInstance GetInstance()
        {
            return Instance ?? throw new InvalidOperationException("Automation Manager is not initialized.");
        }
    }
}
