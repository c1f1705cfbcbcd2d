/*
 * Gives remote callers an administration endpoint whose every call is forwarded to a single
 * process-wide AdministrationObserver, which forwards it to whichever IAdministrationObserver was
 * last passed to the static Attach. That attached observer does the real work. Until Attach is
 * called, or after null is attached, queries return false, null or zeroed values, setters return
 * false with a fixed error message, and actions do nothing. The state shared by all of this is the
 * two static fields of AdministrationObserver. The subclass in the ValteMex.MSP namespace offers
 * the same behavior under a second type name.
 */
using TelriLin.Contracts.FileCacheServiceAgent;

namespace ValteMex.MSP.Administration
{
    /// <summary>
    /// Adds no members, so it inherits every forwarding method of the base class unchanged.
    /// </summary>
    public class Administration : global::FileCacheServiceAgent.Administration.Administration
    {
        public Administration()
        {
        }
    }
}

namespace FileCacheServiceAgent.Administration
{
    public class AdministrationObserver
    {
        /// <summary>
        /// Created lazily by Instance. It holds no per-instance data, because the only state that
        /// matters is the static observer field.
        /// </summary>
        private static AdministrationObserver _instance;
        /// <summary>
        /// The single forwarding target for every instance. Each Attach replaces it without a null
        /// check, so the last caller wins.
        /// </summary>
        private static IAdministrationObserver _observer;

        private AdministrationObserver()
        {
        }

        public static AdministrationObserver Instance()
        {
            // Creates the singleton on first use and reuses it afterwards.
            return _instance ?? (_instance = new AdministrationObserver());
        }

        public static void Attach(IAdministrationObserver observer)
        {
            _observer = observer;
        }

        public bool IsConfigurationPresent()
        {
            // With no observer, this reports false rather than throwing.
            return _observer?.IsConfigurationPresent() ?? false;
        }

        public IFileCacheServiceAgentConfiguration GetConfiguration()
        {
            return _observer != null ? _observer.GetConfiguration() : null;
        }

        public bool SetConfiguration(IFileCacheServiceAgentConfiguration configuration, out string errorMessage)
        {
            // When an observer is attached, the result and errorMessage come entirely from it; the
            // fixed message below is used only when none is attached.
            if (_observer != null)
                return _observer.SetConfiguration(configuration, out errorMessage);

            errorMessage = "Failed to call AdministrationManager";
            return false;
        }

        public bool IsCachingEnabled()
        {
            return _observer?.IsCachingEnabled() ?? false;
        }

        public bool EnableCaching(bool enable, out string errorMessage)
        {
            // The enable flag is passed through unchanged, and the observer decides the outcome.
            if (_observer != null)
                return _observer.EnableCaching(enable, out errorMessage);

            errorMessage = "Failed to call AdministrationManager";
            return false;
        }

        public void GetStatistics(
            out bool cacheLocationPresent, out string cacheLocationMessage,
            out bool? setNewCacheLocation, out string setNewCacheLocationMessage,
            out ulong totalFiles, out ulong failedToCacheFiles,
            out ulong usedCacheSizeInBytes, out bool cacheFull,
            out ulong allocatedCacheSizeInMBs,
            out bool cacheAllocationChanged, out string cacheAllocationChangedMessage,
            out int cachedFilesDeleted, out ulong cacheDeletedInBytes)
        {
            // C# requires every out parameter to be assigned before returning, and the
            // null-conditional call below may not run. So defaults are set first: with no
            // observer, the caller gets false flags, empty strings, zero counts and a null
            // setNewCacheLocation.
            cacheLocationPresent = false;
            cacheLocationMessage = string.Empty;
            setNewCacheLocation = null;
            setNewCacheLocationMessage = string.Empty;
            totalFiles = 0;
            failedToCacheFiles = 0;
            usedCacheSizeInBytes = 0;
            cacheFull = false;
            allocatedCacheSizeInMBs = 0;
            cacheAllocationChanged = false;
            cacheAllocationChangedMessage = string.Empty;
            cachedFilesDeleted = 0;
            cacheDeletedInBytes = 0;

            // When an observer exists, it must assign each out parameter itself, so all the
            // defaults above are overwritten.
            _observer?.GetStatistics(
                out cacheLocationPresent, out cacheLocationMessage,
                out setNewCacheLocation, out setNewCacheLocationMessage,
                out totalFiles, out failedToCacheFiles,
                out usedCacheSizeInBytes, out cacheFull,
                out allocatedCacheSizeInMBs,
                out cacheAllocationChanged, out cacheAllocationChangedMessage,
                out cachedFilesDeleted, out cacheDeletedInBytes);
        }

        public void RunHealthCheck()
        {
            // This and the two queue methods return nothing, so callers cannot tell whether an
            // observer was attached.
            _observer?.RunHealthCheck();
        }

        public void QueueNeededFileDownload()
        {
            _observer?.QueueNeededFileDownload();
        }

        public void QueueFailedDownloads()
        {
            _observer?.QueueFailedDownloads();
        }
    }

    /// <summary>
    /// This class will be used for remoting
    /// </summary>
    public class Administration : System.MarshalByRefObject
    {
        /// <summary>
        /// Has an empty body, so a call only shows whether the object could be reached.
        /// </summary>
        public void Hello()
        {
        }

        public bool IsConfigurationPresent()
        {
            // Each member fetches the singleton on every call and adds no logic of its own, so
            // results and fallbacks are exactly those of AdministrationObserver.
            return AdministrationObserver.Instance().IsConfigurationPresent();
        }

        public IFileCacheServiceAgentConfiguration GetConfiguration()
        {
            return AdministrationObserver.Instance().GetConfiguration();
        }

        public bool SetConfiguration(IFileCacheServiceAgentConfiguration configuration, out string errorMessage)
        {
            return AdministrationObserver.Instance().SetConfiguration(configuration, out errorMessage);
        }

        public bool IsCachingEnabled()
        {
            return AdministrationObserver.Instance().IsCachingEnabled();
        }

        public bool EnableCaching(bool enable, out string errorMessage)
        {
            return AdministrationObserver.Instance().EnableCaching(enable, out errorMessage);
        }

        public void GetStatistics(
            out bool cacheLocationPresent, out string cacheLocationMessage,
            out bool? setNewCacheLocation, out string setNewCacheLocationMessage,
            out ulong totalFiles, out ulong failedToCacheFiles,
            out ulong usedCacheSizeInBytes, out bool cacheFull,
            out ulong allocatedCacheSizeInMBs,
            out bool cacheAllocationChanged, out string cacheAllocationChangedMessage,
            out int cachedFilesDeleted, out ulong cacheDeletedInBytes)
        {
            // No defaults are needed here, because the called method assigns every out parameter
            // on every path.
            AdministrationObserver.Instance().GetStatistics(
                out cacheLocationPresent, out cacheLocationMessage,
                out setNewCacheLocation, out setNewCacheLocationMessage,
                out totalFiles, out failedToCacheFiles,
                out usedCacheSizeInBytes, out cacheFull,
                out allocatedCacheSizeInMBs,
                out cacheAllocationChanged, out cacheAllocationChangedMessage,
                out cachedFilesDeleted, out cacheDeletedInBytes);
        }

        public void RunHealthCheck()
        {
            AdministrationObserver.Instance().RunHealthCheck();
        }

        public void QueueNeededFileDownload()
        {
            AdministrationObserver.Instance().QueueNeededFileDownload();
        }

        public void QueueFailedDownloads()
        {
            AdministrationObserver.Instance().QueueFailedDownloads();
        }
    }
}
