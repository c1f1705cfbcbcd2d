/*
 * Exposes patch-monitoring queries by passing them to the agent framework's singletons (Windows
 * Update, PatchManager, ApprovalsMngr, MaintenanceWindowMngr, ApplianceConfig) and to local
 * configuration sources. Several methods look up a framework method by reflection and call it when
 * it exists, falling back to a property or a file check when it does not. Stored patch detection
 * messages are read through PatchDetectionErrorProvider and split by code-prefix regexes into
 * warnings, Wua errors and Cymevia errors. PatchConfig.xml in the agent config folder is read
 * through GetConfigValue for the pending-reboot and probe-cache flags. Registry helpers work
 * against HKLM, and the only state the class keeps is the logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.framework.PatchManagement.CYMEVIAWrapper;
using dradaria.agent.framework.PatchManagement.Persistence;
using Microsoft.Win32;
using Newtonsoft.Json;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.Reboot;
using PatchManager;

namespace dradaria.agent.module.PatchMonitoringModule
{
    /// <summary>
    /// Every public method reads singletons, files or the registry again on each call, so results
    /// are never cached between calls.
    /// </summary>
    class PatchMonitorFunctionProvider : IPatchMonitorFunctionProvider
    {
        /// <summary>
        /// Windows Update service name shared by the running, disabled, stop and restart checks.
        /// </summary>
        private const string WuaService = "wuauserv";
        private readonly IAgentLog _logger;
        /// <summary>
        /// A null logger is rejected here so that every later method can log without a null check.
        /// </summary>
        public PatchMonitorFunctionProvider(IAgentLog logger)
        {
            if (null == logger)
            {
                throw new ArgumentNullException("logger");
            }
            _logger = logger;
        }

        public int GetPatchSuppressionTimeoutMinutes()
        {
            return ApplianceConfig.Instance.PatchSuppressionTimeoutMinutes;
        }
        /// <summary>
        /// Any exception from the framework is logged and replaced by a result whose Updates is an
        /// empty array, so callers can enumerate Updates without a null check.
        /// </summary>
        public UpdateResult GetUpdates()
        {
            try
            {
                return WindowsUpdate.Instance.Updates(WindowsUpdateClient.WUA, false, true);
            }
            catch (Exception x)
            {
                _logger.ErrorFormat("GetUpdates() => Error getting updates: {0}", x.Message);
                return new UpdateResult { Updates = new UpdateInfo[0] };
            }
        }

        /// <summary>
        /// Unlike GetUpdates, exceptions from the framework are not caught here and reach the
        /// caller.
        /// </summary>
        public UpdateResult GetSerializedUpdates()
        {
            return WindowsUpdate.Instance.SerializedUpdates(WindowsUpdateClient.WUA);
        }

        /// <summary>
        /// A reboot is pending if Windows Update reports one after the last install, or, only when
        /// patch management is enabled, if PatchConfig.xml marks it. Example: Windows Update says
        /// false and PendingReboot is "1", which gives true with management enabled and false with
        /// it disabled, because the file is then never read.
        /// </summary>
        public bool IsPendingReboot()
        {
            var winUpdRebootPending = WindowsUpdate.Instance.IsRebootAfterLastInstall();
            var patchConfigFileRebootPending = false;
            if (PatchManager.PatchManager.Instance.IsPatchManagementEnabled)
            {
                patchConfigFileRebootPending = IsPendingRebootFromPatchConfig();
            }

            var result = winUpdRebootPending || patchConfigFileRebootPending;
            _logger.TraceFormat("IsPendingReboot => Reboot[{0}] = WindowsUpdate Reboot[{1}] || InstallMngr(IsPendingReboot) Reboot[{2}]",
                result, winUpdRebootPending, patchConfigFileRebootPending);

            return result;
        }

        /// <summary>
        /// ToUniversalTime treats a value of Local or Unspecified kind as local time and leaves a
        /// value of Utc kind unchanged.
        /// </summary>
        public DateTime GetLastRebootTimeUtc()
        {
            DateTime lastRebootTime = Utility.GetSystemStartupTime(_logger);

            return lastRebootTime.ToUniversalTime();
        }

        /// <summary>
        /// True only when the element text is exactly "0". Text such as "00" or " 0", a missing
        /// element (null) or an unreadable file all give false, because GetConfigValue already logs
        /// load errors and returns null.
        /// </summary>
        public bool IsSkipProbeRepoEnabled()
        {
            try
            {
                string patchConfigPath = Path.Combine(Utility.GetConfigFolder(), "PatchConfig.xml");
                string probeCacheTimeoutInMins = GetConfigValue<string>(patchConfigPath, "//Profile/ProbeCacheTimeoutInMins");
                _logger.TraceFormat("IsSkipProbeRepoEnabled => ProbeCacheTimeoutInMins from Patch Config file :{0}", probeCacheTimeoutInMins);
                return probeCacheTimeoutInMins == "0";
            }
            catch(Exception ex)
            {
                _logger.ErrorFormat("IsSkipProbeRepoEnabled => Failed to read value from the Patch Config file :{0}; assuming false.", ex.Message);
                return false;
            }
        }

        public void TurnOffPatchSynFlags()
        {
            DiscoveryConfig.Instance.TurnoffPatchSynFlags();
        }

        public bool IsWuaServiceRunning()
        {
            return ServiceUtil.IsRunning(WuaService);
        }
        public bool IsWuaServiceDisabled()
        {
            return ServiceUtil.IsDisabled(WuaService);
        }

        public void StopWuaService()
        {
            // Waits up to two minutes for the service to stop.
            ServiceUtil.StopService(WuaService, true, new TimeSpan(0, 2, 0));
        }

        public void RestartWuaService()
        {
            // Uses the same two-minute timeout as StopWuaService.
            ServiceUtil.StartServiceForceSetting(WuaService, true, new TimeSpan(0, 2, 0), null, true);
        }

        public bool IsPatchManagementEnabled()
        {
            return PatchManager.PatchManager.Instance.IsPatchManagementEnabled;
        }

        public bool IsMicrosoftPatchManagementEnabled()
        {
            return PatchManager.PatchManager.Instance.IsMicrosoftPatchManagementEnabled;
        }
        public bool IsThirdPartyPatchManagementEnabled()
        {
            return PatchManager.PatchManager.Instance.IsThirdPartyPatchManagementEnabled;
        }

        public bool DoPostRebootScan()
        {
            return framework.PatchManagement.Managers.PostRebootScanMngr.Instance.DoRealPatchScan;
        }

        public Approvals GetApprovals()
        {
            return framework.PatchManagement.Managers.ApprovalsMngr.Instance.CurrentApprovals();
        }

        /// <summary>
        /// GetApprovalDateTimes is found by name at run time. If it is absent, this logs an error
        /// and returns an empty dictionary. Invoke passes no arguments, so only a parameterless
        /// public method fits, and any exception the method throws arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public Dictionary<string, DateTime> GetApprovalDateTimes()
        {
            var instanceType = typeof(ApprovalsMngr);
            var method = instanceType.GetMethod("GetApprovalDateTimes");

            if (method != null)
            {
                return (Dictionary<string, DateTime>)method.Invoke(framework.PatchManagement.Managers.ApprovalsMngr.Instance, null);
            }

            _logger.Error("PatchMonitorFunctionProvider => Could not find method GetApprovalDateTimes in framework");

            return new Dictionary<string, DateTime>();
        }

        /// <summary>
        /// Returns the local error time of the stored detection error. It returns null when nothing
        /// is stored or when reading throws, and the exception is logged.
        /// </summary>
        public DateTime? GetSavedPatchDetectionErrorUpdateTime()
        {
            try
            {
                PatchDetectionErrorProvider errProvider = new PatchDetectionErrorProvider(_logger);
                var patchDetectionError = errProvider.ReadConfiguration();
                if(patchDetectionError != null)
                {
                    return patchDetectionError.ErrorTimeLocal;
                }
            }
            catch(Exception e)
            {
                _logger.ErrorFormat("GetSavedWuaErrorUpdateTime => couldn't get saved patch detection error time", e);
            }
            return null;
        }

        /// <summary>
        /// Example: stored ["[WUA123] a", "[CYMEVIA001] b", "[CYMEVIA004] c"]. The warnings are
        /// ["[CYMEVIA001] b"] and the errors are the other two entries. Wua gives the WUA123 entry,
        /// Cymevia gives the CYMEVIA004 entry, and Wua plus Cymevia gives both, with the Wua
        /// entries listed first.
        /// </summary>
        public IEnumerable<string> GetPatchDetectionErrors(PatchDetectionErrorKind kind)
        {
            IEnumerable<string> errorsAndWarnings = GetPatchDetectionErrorsAndWarnings();
            // The stored entries are read a second time inside this call, because the warnings
            // method loads them on its own.
            IEnumerable<string> warningSubset = GetPatchDetectionWarnings(PatchDetectionErrorKind.All);
            // Except is a set operation, so duplicate stored entries come out once and later
            // copies are dropped.
            IEnumerable<string> errors = errorsAndWarnings.Except(warningSubset);
            // When the caller asks for All, the Wua/Cymevia split is skipped and every non-warning
            // entry is returned in stored order.
            if (kind.HasFlag(PatchDetectionErrorKind.All))
                return errors;

            // Matches are gathered one pattern at a time, so all CYMEVIA-coded Wua entries come
            // before the WUA-coded ones. No entry can match both patterns, because their prefixes
            // differ.
            List<string> wuaErrors = new List<string>();
            // Inside a character class the '|' is a literal, so the first pattern also matches a
            // "[CYMEVIA00|]" prefix besides CYMEVIA002 and CYMEVIA005.
            List<string> wuaErrorCodeRegEx = new List<string>() {
                    @"^\[CYMEVIA00[2|5]\]",
                    @"^\[WUA\d{3}\]"};

            foreach (string codeRegEx in wuaErrorCodeRegEx)
            {
                var regex = new Regex(codeRegEx);
                // The patterns are anchored, so the whole string is tested.
                wuaErrors.AddRange(errors.Where(x => regex.IsMatch(x)));
            }

            List<string> errList = new List<string>();
            if (kind.HasFlag(PatchDetectionErrorKind.Wua))
                errList.AddRange(wuaErrors);
            if (kind.HasFlag(PatchDetectionErrorKind.Cymevia))
                errList.AddRange(errors.Except(wuaErrors).ToList());

            return errList;
        }

        public IEnumerable<string> GetPatchDetectionWarnings(PatchDetectionErrorKind kind)
        {
            // Warnings are only produced for the Wua flag, and All includes it through HasFlag; a
            // request for Cymevia alone gives an empty sequence.
            if (kind.HasFlag(PatchDetectionErrorKind.Wua))
            {
                IEnumerable<string> errorsAndWarnings = GetPatchDetectionErrorsAndWarnings();

                // The '|' inside the brackets is literal here too, so this matches CYMEVIA001, CYMEVIA008
                // and "[CYMEVIA00|]".
                var regex = new Regex(@"^\[CYMEVIA00[1|8]\]");

                // The filter is lazy over the list already read, so stored order is kept.
                return errorsAndWarnings.Where(x => regex.IsMatch(x));
            }
            else
                return Enumerable.Empty<string>();
        }

        public bool GetFoundPatchesForAsset()
        {
            PatchDetectionErrorProvider errProvider = new PatchDetectionErrorProvider(_logger);
            return errProvider.GetFoundPatchesForAsset();
        }

        /// <summary>
        /// The framework method is called by reflection with the logger when it exists. Otherwise
        /// the NextInstallEvent property is used. The "as" cast gives null if the call returns
        /// anything other than a DateTime.
        /// </summary>
        public DateTime? GetNextInstallEvent()
        {
            var instanceType = PatchManager.PatchManager.Instance.GetType();
            var method = instanceType.GetMethod("GetNextInstallEvent");

            if (method != null)
            {
                return method.Invoke(PatchManager.PatchManager.Instance, new object[] { _logger }) as System.DateTime?;
            }
            else
            {
                return PatchManager.PatchManager.Instance.NextInstallEvent;
            }
        }

        /// <summary>
        /// Same reflection-with-fallback pattern as GetNextInstallEvent, using the detection-event
        /// method and property.
        /// </summary>
        public DateTime? GetNextDetectionEvent()
        {
            var instanceType = PatchManager.PatchManager.Instance.GetType();
            var method = instanceType.GetMethod("GetNextDetectionEvent");

            if (method != null)
            {
                return method.Invoke(PatchManager.PatchManager.Instance, new object[] { _logger }) as System.DateTime?;
            }
            else
            {
                return PatchManager.PatchManager.Instance.NextDetectionEvent;
            }
        }

        /// <summary>
        /// Called directly, with no reflection fallback, unlike the install and detection lookups.
        /// </summary>
        public DateTime? GetNextDownloadEvent()
        {
            return PatchManager.PatchManager.Instance.GetNextDownloadEvent(_logger);
        }

        public DateTime? GetNextRebootEvent()
        {
            return PatchManager.PatchManager.Instance.GetNextRebootEvent(_logger);
        }

        public DateTime? GetNextAssetDetectionEvent()
        {
            return PatchManager.PatchManager.Instance.NextAssetDetectionEvent;
        }

        /// <summary>
        /// On a 64-bit OS the 64-bit view is opened explicitly, so a 32-bit process does not get
        /// redirected. Returns null when the subkey or the value is missing, and also on any
        /// exception, which is logged without its details.
        /// </summary>
        public object RegistryGetValue(string subKey, string name)
        {
            RegistryKey localMachineRegKey = null;
            RegistryKey subKeyRegKey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                    localMachineRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                else
                    localMachineRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                subKeyRegKey = localMachineRegKey.OpenSubKey(subKey);

                if (subKeyRegKey != null)
                    return subKeyRegKey.GetValue(name);
            }
            catch (Exception)
            {
                _logger.ErrorFormat("RegistryGetValue => cannot read value {0}\\{1}", subKey, name);
            }
            finally
            {
                // The finally block runs after the return value at 297 has been read, so both keys
                // are released on every path without affecting the result.
                if (localMachineRegKey != null)
                {
                    localMachineRegKey.Close();
                    localMachineRegKey.Dispose();
                }
                if (subKeyRegKey != null)
                {
                    subKeyRegKey.Close();
                    subKeyRegKey.Dispose();
                }
            }
            return null;
        }
        /// <summary>
        /// Opens the subkey for writing and creates it when it is missing, then stores the value as
        /// a string. Failures are only logged, so the caller cannot tell whether the write took
        /// place.
        /// </summary>
        public void RegistrySetValue(string subKey, string name, string value)
        {
            RegistryKey localMachineRegKey = null;
            RegistryKey subKeyRegKey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                    localMachineRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                else
                    localMachineRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                subKeyRegKey = localMachineRegKey.OpenSubKey(subKey, true);
                if (subKeyRegKey == null)
                    subKeyRegKey = localMachineRegKey.CreateSubKey(subKey);
                subKeyRegKey.SetValue(name, value);
            }
            catch (Exception)
            {
                _logger.ErrorFormat("RegistrySetValue => cannot write value {0}\\{1}", subKey, name);
            }
            finally
            {
                if (localMachineRegKey != null)
                {
                    localMachineRegKey.Close();
                    localMachineRegKey.Dispose();
                }
                if (subKeyRegKey != null)
                {
                    subKeyRegKey.Close();
                    subKeyRegKey.Dispose();
                }
            }
        }

        public bool IsInstallationInProgress()
        {
            return PatchManager.PatchManager.Instance.InstallingUpdates;
        }

        public bool IsDownloadInProgress()
        {
            return PatchManager.PatchManager.Instance.DownloadingUpdates;
        }
        
        public bool WillInstallPatchesImmediately()
        {
            return PatchManager.PatchManager.Instance.WillInstallPatchesImmediately();
        }
        
        public bool AgentCompletedInstalledMaintenanceWindow()
        {
            return PatchManager.MaintenanceWindowMngr.Instance.AgentCompletedInstalledMaintenanceWindow();
        }

        public bool GetPatchOnlyUseWsus()
        {
            return ApplianceConfig.Instance.PatchOnlyUseWSUS;
        }

        public string GetDownloadSource()
        {
            return PatchManager.PatchManager.Instance.DownloadSource;
        }

        public bool IsProbeCacheTimeoutEnabled()
        {
            return PatchManager.PatchManager.Instance.IsProbeCacheTimeoutEnabled;
        }

        /// <summary>
        /// Checks the Wow6432Node uninstall key first, then the plain one, and returns the
        /// InstallLocation text. It returns null when neither key exists.
        /// </summary>
        static private string GetCymeviaInstallationFolder()
        {
            string cymeviaProductGuid = "{1DE39C5D-B9EF-4412-BC4F-6BEF694E4DD5}_is1";
            string cymeviaRegKey = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + cymeviaProductGuid;

            var cymeviaRegistryKey = Registry.LocalMachine.OpenSubKey(cymeviaRegKey);

            if(cymeviaRegistryKey == null)
            {
                cymeviaRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + cymeviaProductGuid;
                cymeviaRegistryKey = Registry.LocalMachine.OpenSubKey(cymeviaRegKey);
            }

            if (cymeviaRegistryKey != null)
            {
                return cymeviaRegistryKey.GetValue("InstallLocation").ToString();
            }

            return null;
        }

        public NormalizedVersion GetCYMEVIAVersion()
        {
            // BACKWARD COMPATIBILITY HACK:
            var instanceType = typeof(dradaria.agent.framework.PatchManagement.CYMEVIAWrapper.CYMEVIAWrapper);
            var method = instanceType.GetMethod("GetCYMEVIAVersion");
            // When the wrapper exposes GetCYMEVIAVersion it is called by reflection; if the call
            // throws, the code falls through to reading the file version.
            if (method != null)
            {
                try
                {
                    // A new wrapper instance is created on every call.
                    var cymeviaWrapper = new dradaria.agent.framework.PatchManagement.CYMEVIAWrapper.CYMEVIAWrapper();
                    // If the call returns something other than a NormalizedVersion, the "as" cast
                    // yields null, and that null is returned without trying the file-version
                    // fallback.
                    NormalizedVersion cymeviaVersion = method.Invoke(cymeviaWrapper, null) as NormalizedVersion;

                    _logger.DebugFormat("GetCYMEVIAVersion => CYMEVIA version: {0}", cymeviaVersion);

                    return cymeviaVersion;
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("GetCYMEVIAVersion => call 'GetCYMEVIAVersion' failed. {0}", ex.ToString());
                }
            }

            // BACKWARD COMPATIBILITY (oldest) - read the version of the wrapper file directly
            string cymeviaInstallFolder = GetCymeviaInstallationFolder();

            // With no install folder the version cannot be read, so null is returned.
            if (string.IsNullOrEmpty(cymeviaInstallFolder))
            {
                _logger.Warn("GetCYMEVIAVersion => Cannot find CYMEVIA installation folder");
                return null;
            }

            // The second file name is used whenever the first is missing. Its existence is not
            // checked before the version is read.
            string cymeviaWrapperFile = Path.Combine(cymeviaInstallFolder, "CYMEVIA.RpcServerApiWrapper.dll");
            if (File.Exists(cymeviaWrapperFile) == false)
            {
                cymeviaWrapperFile = Path.Combine(cymeviaInstallFolder, "ValteMex.MSP.CYMEVIA.RpcServerApiWrapper.dll");
            }

            ProcessWrapper processWrapper = new ProcessWrapper();
            NormalizedVersion fileVersion = processWrapper.GetFileVersion(cymeviaWrapperFile);

            _logger.DebugFormat("GetCYMEVIAVersion => method 'GetCYMEVIAVersion' not found in Framework. "
                + "Checked CYMEVIA version directly: {0}, file: [{1}]", fileVersion, cymeviaWrapperFile);

            return fileVersion;
        }

        /// <summary>
        /// Each call builds a fresh WUAMngr. The same applies to the attempts count below.
        /// </summary>
        [Obsolete("Backward compatibility - 'Minor Upgrade' scenario")]
        public bool PatchPrerequisiteCanBeInstalled(PatchPrerequisite prerequisite)
        {
            WUAMngr wua = new WUAMngr();
            return wua.CanBeInstalled(prerequisite);
        }

        [Obsolete("Backward compatibility - 'Minor Upgrade' scenario")]
        public int PatchPrerequisiteNumberOfPreviousInstallationAttempts(PatchPrerequisite prerequisite)
        {
            WUAMngr wua = new WUAMngr();
            // The attempt count comes back only through the out parameter.
            wua.CheckPreviousInstallationAttempts(prerequisite, out int numberOfAttempts);
            return numberOfAttempts;
        }

        public Dictionary<string, DateTime> LastInstallationMaintenanceWindowTime()
        {
            return PatchManager.MaintenanceWindowMngr.Instance.LastInstallationMaintenanceWindowTime();
        }

        /// <summary>
        /// True as soon as any schedule has a PatchInstall feature whose actions include WindowRun
        /// or Start. Feature and action names are compared to the enum names with case-sensitive
        /// Equals. Example: a PatchInstall feature with actions [Start] gives true, and one with no
        /// actions is skipped.
        /// </summary>
        public bool InstallationMaintenanceWindowExists()
        {
            var maintenanceSchedules = GetMaintenanceSchedules();
            foreach (var maintenanceSchedule in maintenanceSchedules)
            {
                var maintenanceFeatures = maintenanceSchedule.MaintenanceFeatures
                    .Where(x => x.Feature.Equals(MaintenanceDataType.PatchInstall.ToString()));

                foreach (var maintenanceFeature in maintenanceFeatures)
                {
                    if (!maintenanceFeature.Actions
                            .Any(a => a.Action.Equals(MaintenanceDataAction.WindowRun.ToString()))
                    &&  !maintenanceFeature.Actions
                            .Any(a => a.Action.Equals(MaintenanceDataAction.Start.ToString())))
                    {
                        continue;
                    }

                    _logger.DebugFormat("InstallationMaintenanceWindowExists => found installation window, ID: {0}", maintenanceSchedule.ScheduleID);
                    return true; //found at least one window with the Install feature
                }
            }
            return false;
        }

        public string FormatTimeString(DateTime date)
        {
            return DateFormatter.FormatTimeString(date);
        }

        public string FormatTimeString(string strDate)
        {
            return DateFormatter.FormatTimeString(strDate);
        }

        /// <summary>
        /// The compatibility check only logs a warning and never blocks the read. Any read failure
        /// is logged and produces an empty sequence.
        /// </summary>
        private IEnumerable<string> GetPatchDetectionErrorsAndWarnings()
        {
            PatchDetectinoErrorProviderBackwardCompatibilityCheck();
            try
            {
                PatchDetectionErrorProvider errProvider = new PatchDetectionErrorProvider(_logger);
                var patchDetectionError = errProvider.ReadConfiguration();
                if (patchDetectionError != null)
                {
                    return patchDetectionError.Errors;
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("GetPatchDetectionErrors => Error reading CYMEVIA errors. {0}", ex);
            }

            return Enumerable.Empty<string>();
        }
        
        #region PatchConfig.xml
        private bool IsPendingRebootFromPatchConfig()
        {
            try
            {
                string patchConfigPath = Path.Combine(Utility.GetConfigFolder(), "PatchConfig.xml");
                string pendingReboot = GetConfigValue<string>(patchConfigPath, "//Profile/PendingReboot");
                _logger.TraceFormat("IsPendingRebootFromPatchConfig => Pending Reboot from Patch Config file :{0}", pendingReboot);
                // Any value other than "0" counts as pending; a missing element or an unreadable
                // file (GetConfigValue then returns null) counts as not pending.
                return pendingReboot != null && pendingReboot != "0";
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("IsPendingRebootFromPatchConfig => Failed to read value from the Patch Config file :{0}; assuming false.", ex.Message);
                return false;
            }
        }

        #endregion

        #region HELPER METOHDS
        /// <summary>
        /// The file is loaded on each call, and only the first element matching the XPath is used.
        /// A load or query error, a missing element or a failed conversion gives default(T), which
        /// is null for string and nullable types. Example: T is int? and the text is "15", which
        /// gives 15, while "abc" logs an error and gives null.
        /// </summary>
        T GetConfigValue<T>(string configFile, string xpath)
        {
            XElement result;
            try
            {
                XDocument doc = XDocument.Load(configFile);

                result = doc.Root.XPathSelectElement(xpath);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Couldn't parse config file {0}", configFile), ex);
                return default(T);
            }

            if (result == null)
                return default(T); // or null if nullable

            try
            {
                // Convert.ChangeType cannot target Nullable<T> directly, so for nullable T the
                // text is converted to the underlying type.
                var nullableTypeOrNull = Nullable.GetUnderlyingType(typeof(T));
                if (nullableTypeOrNull == null) // not nullable
                    return (T)Convert.ChangeType(result.Value, typeof(T));

                return (T)Convert.ChangeType(result.Value, nullableTypeOrNull);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Couldn't parse value '{0}'", xpath), ex);
            }
            return default(T);
        }

        /// <summary>
        /// Returns the text of every matching element, and an empty list when the file does not
        /// exist. Load errors are not caught here, unlike in GetConfigValue.
        /// </summary>
        List<string> GetConfigList(string configFile, string xpath)
        {
            List<string> result = new List<string>();

            if (File.Exists(configFile))
            {
                XDocument doc = XDocument.Load(configFile);

                var resultList = doc.Root.XPathSelectElements(xpath);

                foreach (var r in resultList)
                {
                    result.Add(r.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Deserializes the schedules JSON held by AgentMaintenanceSchedules. An empty string, JSON
        /// null or a missing Schedules list all give an empty list, so callers can enumerate the
        /// result directly. Malformed JSON throws out of this method.
        /// </summary>
        IEnumerable<MaintenanceSchedule> GetMaintenanceSchedules()
        {
            MaintenanceSchedules maintenanceSchedules = null;

            if (!string.IsNullOrEmpty(AgentMaintenanceSchedules.Instance.MaintenanceSchedules))
            {
                maintenanceSchedules = JsonConvert.DeserializeObject<MaintenanceSchedules>(
                    AgentMaintenanceSchedules.Instance.MaintenanceSchedules);
            }

            if (maintenanceSchedules == null || maintenanceSchedules.Schedules == null)
            {
                maintenanceSchedules = new MaintenanceSchedules();
                maintenanceSchedules.Schedules = new List<MaintenanceSchedule>();
            }

            return maintenanceSchedules.Schedules;
        }

        /// <summary>
        /// Loads &lt;working dir&gt;\bin\&lt;assemblyName&gt; and finds the class by exact full
        /// name. It then checks for a public member with the given name. An empty member name means
        /// only the class has to exist. Any failure, including type-load errors, is logged and
        /// gives false.
        /// </summary>
        private bool DllContainsMember(string assemblyName, string fullClassName, string memberName)
        {
            try
            {
                string agentWorkingDir = GetAgentWorkingDir();
                string assemblyPath = Path.Combine(agentWorkingDir, "bin", assemblyName);
                Assembly a = Assembly.LoadFrom(assemblyPath);
                var type = a.GetTypes().FirstOrDefault(x => fullClassName.Equals(x.FullName));
                if (type == null)
                {
                    _logger.InfoFormat("DllContainsMember => Class '{0}' not found in assembly '{1}'.", fullClassName, assemblyName);
                    return false;
                }
                if (string.IsNullOrEmpty(memberName))
                    return true; // class found, no member to check

                return type.GetMembers().Any(m => m.Name.Equals(memberName));
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("DllContainsMember => error. {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Uses the registry working directory when it is set. Otherwise it uses a fixed default
        /// install path chosen by OS bitness.
        /// </summary>
        private string GetAgentWorkingDir()
        {
            string agentWorkDir = RegistryUtil.GetWorkingDir();
            if (agentWorkDir == null)
            {
                agentWorkDir = Environment.Is64BitOperatingSystem
                ? @"c:\Program Files (x86)\Branovik Technologies\Windows Agent"
                : @"c:\Program Files\Branovik Technologies\Windows Agent";
            }
            return agentWorkDir;
        }

        #region Checks
        /// <summary>
        /// Runs on every read of detection errors and only logs a warning when
        /// PatchDetectionError.Errors is missing from Framework.dll.
        /// </summary>
        private void PatchDetectinoErrorProviderBackwardCompatibilityCheck()
        {
            bool checkPatchDetectionError = DllContainsMember("Framework.dll", "dradaria.agent.framework.WindowsUpdate.PatchDetectionError", "Errors");
            if (!checkPatchDetectionError)
            {
                _logger.Warn("Detected BACKWARD COMPATIBILITY ISSUE!!! Check version of 'Framework.dll'. Missing member: 'PatchDetectionError.Errors'");
            }
        }
        #endregion
        #endregion
    }
}
