/*
 * Runs a patch-monitoring task and reports Windows patch status as key/value entries. Execute
 * admits a request, ExecuteImpl reads the task parameters and checks the Windows Update service,
 * and GetPatchDataResponse gets updates from a live scan or from a serialized file.
 * FullPatchResponse then turns them into a flat list of T_Cooked entries inside one T_Data.
 * FillThresholdData first attaches per-update threshold values (missing by age, days not actioned,
 * unsuccessful installation, days pending) from approvals and maintenance-window times, and the
 * Fill* methods group those updates by category and priority. _params and _thresholdMonitoringMap
 * are set at the start of every ExecuteImpl run and read by most later helpers, while static
 * counters and locks allow one running and one waiting execution across all instances. Failures
 * fall back to reduced responses (MisconfiguredRespose, MinimumErrorResponse, ErrorResponse)
 * instead of propagating from the patch path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.Eventing;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.PatchManagement.Utilities;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.WindowsUpdate;
using Newtonsoft.Json;

using PatchErrorCode;

namespace dradaria.agent.module.PatchMonitoringModule
{
    public class PatchMonitorV2 : NBaseModule
    {
        /// <summary>
        /// Appended after the joined WUA detection errors in GetWuaErrorMessage, so it ends the
        /// client status message whenever such errors exist and error suppression is not active.
        /// </summary>
        public const string KbLinkMessage = "Please see KBA #10018 in the Dravovik online documentation.";
		/// <summary>
		/// Used only as text in log messages; the service itself is queried and controlled through
		/// the function provider.
		/// </summary>
		private const string WuaService = "wuauserv";
        /// <summary>
        /// Shown as the "Next" part of the installation, download and reboot schedule strings when
        /// patch management is off.
        /// </summary>
        private const string wucPatchManagementDisabled = "Patch management is turned off";
        /// <summary>
        /// Placeholder for a value that cannot be shown: a registry LastSuccessTime that is not a
        /// string, or no next asset detection event while patch management is off.
        /// </summary>
        private const string wucEmptyData = "--";
        /// <summary>
        /// Approval values are compared with Metric.Approval using ordinal string ==, so case and
        /// spelling must match exactly.
        /// </summary>
        private const string InstallApprovalStatus = "Install";
        private const string UninstallApprovalStatus = "Uninstall";
        private const string DeclinedApprovalStatus = "Declined";
        /// <summary>
        /// Upper bound on _counter in Execute: with 2, one request can run while one more waits on
        /// _executeLock, and a third concurrent request gets an empty DTOResponse at once.
        /// </summary>
        private const int MaxRequests = 2;
        private const string Html_Eol = "<br/>";

        /// <summary>
        /// Sent as its integer value: FillWuaStatusResponseData formats it with "d" and
        /// FillCymeviaResponseData casts to int, so NORMAL goes out as "1", WARNING as "0" and
        /// FAILED as "-1"; the error-only overloads write -1 directly.
        /// </summary>
        public enum BooleanThresholdStatus
        {
            NORMAL = 1,
            WARNING = 0,
            FAILED = -1
        }

        /// <summary>
        /// The constants below are ScanDetail names of T_Cooked entries. The Missing, NotApproved,
        /// UnsuccessfulInstallation and PendingInstallation keys are sent with DetailsV2Suffix
        /// appended, e.g. PATCH_MISSING_SECURITY_DETAILS_V2, while this count and the summary and
        /// status keys are sent unchanged.
        /// </summary>
        public const string ErrorCountKey = "PATCH_WITHERROR_COUNT_V2";
        public const string MissingSecurityKey = "PATCH_MISSING_SECURITY";
        public const string MissingCriticalKey = "PATCH_MISSING_CRITICAL";
        public const string MissingSpKey = "PATCH_MISSING_SP";
        public const string MissingRollupKey = "PATCH_MISSING_ROLLUP";
        public const string MissingFeaturePackKey = "PATCH_MISSING_FEATURE_PACK";
        public const string MissingUpdateKey = "PATCH_MISSING_UPDATE";
        public const string MissingDriverKey = "PATCH_MISSING_DRIVER";
        public const string MissingDefinitionFileKey = "PATCH_MISSING_DEFINITION_FILE";
        public const string MissingToolsKey = "PATCH_MISSING_TOOLS";
        public const string MissingUnknownKey = "PATCH_MISSING_UNKNOWN";
        /// <summary>
        /// The third-party keys use a different prefix from their neighbours; these exact strings
        /// become the ScanDetail values, so changing one changes what the response carries.
        /// </summary>
        public const string MissingThirdPartyKey = "THIRDPARTY_MISSING";
        public const string MissingUpgradeKey = "PATCH_MISSING_UPGRADE";
        public const string NotApprovedSecurityKey = "PATCH_NOT_APPROVED_SECURITY";
        public const string NotApprovedCriticalKey = "PATCH_NOT_APPROVED_CRITICAL";
        public const string NotApprovedSpKey = "PATCH_NOT_APPROVED_SP";
        public const string NotApprovedRollupKey = "PATCH_NOT_APPROVED_ROLLUP";
        public const string NotApprovedFeaturePackKey = "PATCH_NOT_APPROVED_FEATURE_PACK";
        public const string NotApprovedUpdateKey = "PATCH_NOT_APPROVED_UPDATE";
        public const string NotApprovedDriverKey = "PATCH_NOT_APPROVED_DRIVER";
        public const string NotApprovedDefinitionFileKey = "PATCH_NOT_APPROVED_DEFINITION_FILE";
        public const string NotApprovedUnknownKey = "PATCH_NOT_APPROVED_UNKNOWN";
        public const string NotApprovedThirdPartyKey = "THIRDPARTY_NOT_APPROVED";
        public const string NotApprovedUpgradeKey = "PATCH_NOT_APPROVED_UPGRADE";
        public const string NotApprovedToolsKey = "PATCH_NOT_APPROVED_TOOLS";
        public const string UnsuccessfulInstallationSecurityKey = "PATCH_FAILED_INSTALL_SECURITY";
        public const string UnsuccessfulInstallationCriticalKey = "PATCH_FAILED_INSTALL_CRITICAL";
        public const string UnsuccessfulInstallationSpKey = "PATCH_FAILED_INSTALL_SP";
        public const string UnsuccessfulInstallationRollupKey = "PATCH_FAILED_INSTALL_ROLLUP";
        public const string UnsuccessfulInstallationFeaturePackKey = "PATCH_FAILED_INSTALL_FEATURE_PACK";
        public const string UnsuccessfulInstallationUpdateKey = "PATCH_FAILED_INSTALL_UPDATE";
        public const string UnsuccessfulInstallationDriverKey = "PATCH_FAILED_INSTALL_DRIVER";
        public const string UnsuccessfulInstallationDefinitionFileKey = "PATCH_FAILED_INSTALL_DEFINITION_FILE";
        public const string UnsuccessfulInstallationToolsKey = "PATCH_FAILED_INSTALL_TOOLS";
        public const string UnsuccessfulInstallationUnknownKey = "PATCH_FAILED_INSTALL_UNKNOWN";
        public const string UnsuccessfulInstallationThirdPartyKey = "PATCH_FAILED_INSTALL_THIRDPARTY";
        public const string UnsuccessfulInstallationUpgradeKey = "PATCH_FAILED_INSTALL_UPGRADE";
        public const string PendingInstallationSecurityKey = "PATCH_PENDING_INSTALL_SECURITY";
        public const string PendingInstallationCriticalKey = "PATCH_PENDING_INSTALL_CRITICAL";
        public const string PendingInstallationSpKey = "PATCH_PENDING_INSTALL_SP";
        public const string PendingInstallationRollupKey = "PATCH_PENDING_INSTALL_ROLLUP";
        public const string PendingInstallationFeaturePackKey = "PATCH_PENDING_INSTALL_FEATURE_PACK";
        public const string PendingInstallationUpdateKey = "PATCH_PENDING_INSTALL_UPDATE";
        public const string PendingInstallationDriverKey = "PATCH_PENDING_INSTALL_DRIVER";
        public const string PendingInstallationDefinitionFileKey = "PATCH_PENDING_INSTALL_DEFINITION_FILE";
        public const string PendingInstallationToolsKey = "PATCH_PENDING_INSTALL_TOOLS";
        public const string PendingInstallationUnknownKey = "PATCH_PENDING_INSTALL_UNKNOWN";
        public const string PendingInstallationThirdPartyKey = "PATCH_PENDING_INSTALL_THIRDPARTY";
        public const string PendingInstallationUpgradeKey = "PATCH_PENDING_INSTALL_UPGRADE";

        /// <summary>
        /// Appended by AddCookedDetailsForMissingPatches, AddCookedDetailsForNotApprovedPatches,
        /// AddCookedDetailsForUnsuccessfulInstallation and AddCookedDataForPendingInstallation to
        /// every category key they emit.
        /// </summary>
        public const string DetailsV2Suffix = "_DETAILS_V2";

        /// <summary>
        /// Summary and status keys filled by FillSummaryResponseData, FillWuaStatusResponseData,
        /// FillRebootResponseData and the two FillCymeviaResponseData overloads.
        /// </summary>
        public const string RebootRequiredKey = "REBOOT_REQUIRED_V2";
        public const string DownloadSourceKey = "PATCH_DOWNLOAD_SOURCE_V2";
        public const string NextAndLastDetectionScheduleKey = "NEXT_AND_LAST_SCAN_SCHEDULE_V2";
        public const string NextAndLastInstallationScheduleKey = "NEXT_AND_LAST_INSTALLATION_SCHEDULE_V2";
        public const string NextAndLastDownloadScheduleKey = "NEXT_AND_LAST_DOWNLOAD_SCHEDULE_V2";
        public const string NextAndLastRebootScheduleKey = "NEXT_AND_LAST_REBOOT_SCHEDULE_V2";
        public const string WindowsUpdateClientInstalledVersionKey = "WINDOWS_UPDATE_CLIENT_INSTALLED_VERSION_V2";
        public const string WindowsUpdateClientStatusKey = "WINDOWS_UPDATE_CLIENT_STATUS_V2";
        public const string WindowsUpdateClientThresholdKey = "WINDOWS_UPDATE_CLIENT_THRESHOLD_STATUS_V2";
        public const string CymeviaVersionKey = "CYMEVIA_INSTALLED_VERSION";
        public const string CymeviaStatus = "CYMEVIA_STATUS";
        public const string CymeviaThresholdStatus = "CYMEVIA_THRESHOLD_STATUS";

        /// <summary>
        /// Priority-level threshold keys. *_NOT_ACTIONED carries the largest day count per
        /// priority, the other two carry "1"/"0" flags; the MISSING_BY_AGE and
        /// UNSUCCESSFUL_INSTALLATION names are also looked up in _thresholdMonitoringMap to decide
        /// whether those values are computed at all.
        /// </summary>
        public const string HighPriorityPatchesNotActionedKey = "HIGH_PRIORITY_PATCHES_NOT_ACTIONED";
        public const string HighPriorityPatchesUnsuccessfulInstallationKey = "HIGH_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION";
        public const string HighPriorityPatchesMissingByAgeKey = "HIGH_PRIORITY_PATCHES_MISSING_BY_AGE";
        public const string MediumPriorityPatchesNotActionedKey = "MEDIUM_PRIORITY_PATCHES_NOT_ACTIONED";
        public const string MediumPriorityPatchesUnsuccessfulInstallationKey = "MEDIUM_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION";
        public const string MediumPriorityPatchesMissingByAgeKey = "MEDIUM_PRIORITY_PATCHES_MISSING_BY_AGE";
        public const string LowPriorityPatchesNotActionedKey = "LOW_PRIORITY_PATCHES_NOT_ACTIONED";
        public const string LowPriorityPatchesUnsuccessfulInstallationKey = "LOW_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION";
        public const string LowPriorityPatchesMissingByAgeKey = "LOW_PRIORITY_PATCHES_MISSING_BY_AGE";
        /// <summary>
        /// Comma-separated UpdateId lists written at the end of FillPatchResponseData: pending
        /// installation, the missing set under MISSING_BY_AGE, and the unsuccessful-installation
        /// set under MISSING_BY_MAINTENANCE_WINDOW.
        /// </summary>
        public const string ReportingPendingInstallation = "PENDING_INSTALLATION_GUIDS";
        public const string ReportingMissingByMaitenanceWindow = "MISSING_BY_MAINTENANCE_WINDOW_GUIDS";
        public const string ReportingMissingByAge = "MISSING_BY_AGE_GUIDS";
        /// <summary>
        /// Milliseconds RestartWuaService sleeps after stopping and restarting the service, before
        /// GetPatchDataResponse runs the second search; zero or a negative value skips the sleep.
        /// </summary>
        public int GetPatchDataSecondAttemptSleepInMs { get; set; } = 10000;

        /// <summary>
        /// Delay that DoDelay sleeps before a T_Data-based response is assembled.
        /// MisconfiguredRespose and the empty DTOResponse returns are not delayed.
        /// </summary>
        public TimeSpan PatchResponseDelay
        {
            get { return _patchResponseDelay; }
            set { _patchResponseDelay = value; }
        }

        /// <summary>
        /// Taken from the base module's Logger in the public constructor, or injected by the
        /// internal one.
        /// </summary>
        private readonly IAgentLog _logger;
        /// <summary>
        /// Per-run state replaced at the start of each ExecuteImpl and read by the response
        /// builders for TaskId, priority lists, TypeList and day thresholds. If parsing fails the
        /// old value stays, but that path returns MisconfiguredRespose, which does not read it.
        /// </summary>
        private PatchMonitorTaskParams _params;
        /// <summary>
        /// Threshold key to its Monitoringtypeon flag, rebuilt on each run; a key that is absent
        /// from the request counts as not monitored in the Is*MonitoringEnabledForPatchCategory
        /// checks.
        /// </summary>
        private Dictionary<string, bool> _thresholdMonitoringMap;
        // Microsoft Patch Management Monitor Task
        #region Execution control
        //
        // There can be at most one parent and one spare task (waiting for the parent to complete). The purpose is to ensure
        // timely reporting of patching status by launching independent WUA searches that may take a long time to complete.
        //

        // Critical on _counterLock
        private static int _counter = 0;
        /// <summary>
        /// Static, so the count and both locks are shared by every PatchMonitorV2 instance in the
        /// process, not held per module object.
        /// </summary>
        private static readonly object _counterLock = new object();
        // Critical on _executeLock
        private static readonly object _executeLock = new object();
        #endregion

        /// <summary>
        /// Backing field for PatchResponseDelay; the default of 3 seconds applies until a caller
        /// sets the property.
        /// </summary>
        private TimeSpan _patchResponseDelay = TimeSpan.FromSeconds(3);
        #region Collaborators
        /// <summary>
        /// Service control, registry reads, approvals, scan results and schedules all go through
        /// this provider, which the internal constructor lets a caller replace.
        /// </summary>
        private readonly IPatchMonitorFunctionProvider _functionProvider;
        /// <summary>
        /// Supplies the installed and the SIS-managed Windows Update client versions;
        /// GetPatchPrerequisiteInstallAttempts also inspects its runtime type by reflection.
        /// </summary>
        private readonly IWindowsUpdateClientDetector _wuClientDetector;         

        #endregion Collaborators
        /// <summary>
        /// Wires the concrete collaborators with the base Logger; _params and
        /// _thresholdMonitoringMap stay null until the first ExecuteImpl run.
        /// </summary>
        public PatchMonitorV2()
        {
            moduleName = "PatchMonitoringModule.dll";
            
            _logger = Logger;
            _functionProvider = new PatchMonitorFunctionProvider(_logger);
            _wuClientDetector = new WindowsUpdateClientDetector(_logger);
        }

        /// <summary>
        /// Injection constructor; no argument is checked for null, so every collaborator must be
        /// supplied.
        /// </summary>
        internal PatchMonitorV2(
            IAgentLog logger, 
            IPatchMonitorFunctionProvider functionProvider, 
            IWindowsUpdateClientDetector wuClientDetector)
        {
            moduleName = "PatchMonitoringModule.dll";
            
            _logger = logger;
            _functionProvider = functionProvider;
            _wuClientDetector = wuClientDetector;
        }        

        /// <summary>
        /// Admission happens under _counterLock before waiting on _executeLock, so the counter
        /// includes the request that is waiting. Example: A runs (counter 1), B arrives and waits
        /// (counter 2), C arrives and returns an empty DTOResponse; when A finishes the counter
        /// drops to 1 and B proceeds.
        /// </summary>
        public override DTOResponse Execute(DTORequest request)
        {
            lock (_counterLock)
            {
                if (_counter < MaxRequests) 
                {
                    ++_counter;
                    _logger.DebugFormat("Execute => Incoming request. Counter: {0}", _counter);
                }
                else
                {
                    _logger.TraceFormat("Execute => Another request is already waiting (counter: {0}). Skipping this request.", _counter); 
                    return new DTOResponse();
                }
                
            }

            _logger.Debug("Execute => acquiring lock...");

            // Serialises ExecuteImpl so two runs never overlap on _params, _thresholdMonitoringMap
            // or the service restarts.
            lock (_executeLock)
            {
                _logger.Debug("Execute => lock acquired");
            
                try
                {
                    return ExecuteImpl(request);
                }
                finally
                {
                    // The decrement sits in finally inside _executeLock, so an exception from
                    // ExecuteImpl still frees a slot; Math.Max keeps the counter from going below
                    // zero.
                    lock (_counterLock) 
                    {
                        _counter = Math.Max(0, _counter - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Parameters and the threshold map must be set before any response builder runs, because
        /// every T_Data builder reads _params.TaskId and the threshold fill steps read the map.
        /// </summary>
        private DTOResponse ExecuteImpl(DTORequest request)
        {
            _logger.TraceFormat("ExecuteImpl => PatchManagementEnabled[{0}]", _functionProvider.IsPatchManagementEnabled());
                        
            try
            {
                // The constructor parses the request; any exception becomes a misconfiguration
                // response with the prefix 102 and the exception text, carrying no data and with
                // no delay.
                _params = new PatchMonitorTaskParams(_logger, request);
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("ExecuteImpl => Failed to retrieve task parameters. {0}", e);
                return MisconfiguredRespose(request.TaskID, "102 " + e.Message);
            }

            // Built outside the try below, so an exception here leaves ExecuteImpl and Execute
            // after the counter is released, instead of becoming an ErrorResponse.
            _thresholdMonitoringMap = GetThresholdMonitoringMap(request.getThresholdParamList());

            try
            {
                // Called before the service checks, so it runs even when the run ends with a
                // minimum error response.
                _functionProvider.TurnOffPatchSynFlags();

                // The service counts as unusable here only when it is disabled and patch
                // management is off, or, in the next check, disabled and Microsoft patching is
                // off; otherwise EnsureWuaServiceRunning gets a chance to start it.
                if (_functionProvider.IsWuaServiceDisabled() && !_functionProvider.IsPatchManagementEnabled())
                {
                    _logger.Error("ExecuteImpl => Wua service isn't running, Patch Management is disabled.");

                    // With a WUA message, MinimumErrorResponse sends the client status as that
                    // text with threshold -1 plus the FillCymeviaResponseData entries; no patch
                    // lists, summary or reboot entry are sent.
                    return MinimumErrorResponse(null, "Automatic Update service is not running.");
                }
                
                if (_functionProvider.IsWuaServiceDisabled() && !_functionProvider.IsMicrosoftPatchManagementEnabled())
                {
                    _logger.Error("ExecuteImpl => Wua service isn't running, Microsoft Patching is disabled.");

                    return MinimumErrorResponse(null, "Automatic Update service is not running.");
                }

                // A stopped service is restarted once; if it is still not running, the run ends
                // with the same minimum error response.
                if (!EnsureWuaServiceRunning())
                {
                    return MinimumErrorResponse(null, "Automatic Update service is not running.");
                }

                return GetPatchDataResponse();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("ExecuteImpl => {0}", e);

                // Any later failure yields ErrorResponse, which keeps the summary, client status
                // and reboot entries but puts the exception text into the CymeviaStatus entry with
                // threshold -1.
                return ErrorResponse("Failed. " + e.Message);
            }
        }

        /// <summary>
        /// Copies each threshold key's Monitoringtypeon flag; the keys come from a Dictionary, so
        /// no duplicate can reach Add.
        /// </summary>
        private Dictionary<string, bool> GetThresholdMonitoringMap(Dictionary<string, ThresholdParams> thresholdParams)
        {
            Dictionary<string, bool> thresholdMonitoringMap = new Dictionary<string, bool>();
            foreach (var key in thresholdParams.Keys)
            {
                thresholdMonitoringMap.Add(key, thresholdParams[key].Monitoringtypeon);
            }

            return thresholdMonitoringMap;
        }



        /// <summary>
        /// Returns true when the service is already running or a restart leaves it running. A
        /// restart exception is only logged; the follow-up IsWuaServiceRunning check alone decides
        /// the result.
        /// </summary>
        private bool EnsureWuaServiceRunning()
        {
            if (!_functionProvider.IsWuaServiceRunning())
			{
                _logger.TraceFormat("GetPatchDataFirstAttempt => Restarting {0}...", WuaService);

                try
                {

                    _functionProvider.RestartWuaService();

                }
                catch (Exception e)
                {
                    _logger.Error("GetPatchDataFirstAttempt => Error when restarting WUA Service: " + e.Message , e);
                }

				if (_functionProvider.IsWuaServiceRunning())
				{
					_logger.Trace("GetPatchDataFirstAttempt => Windows Update service Started Successfuly.");
				}
				else
				{
					return false;
				}
			}
            return true;

        }

        /// <summary>
        /// Called before the second WUA search. It repeats ExecuteImpl's two disabled-service
        /// guards and returns early without sleeping if one holds; otherwise it stops and restarts
        /// the service and then sleeps GetPatchDataSecondAttemptSleepInMs. Failures are logged and
        /// the second search runs regardless.
        /// </summary>
        private void RestartWuaService()
        {
            if (_functionProvider.IsWuaServiceDisabled() && !_functionProvider.IsPatchManagementEnabled())
            {
                _logger.Trace("RestartWuaService => Windows Update service is disabled by user And PatchManagement is not enabled; will not attempt restart.");

                return;
            }

            if (_functionProvider.IsWuaServiceDisabled() && !_functionProvider.IsMicrosoftPatchManagementEnabled())
            {
                _logger.Trace("RestartWuaService => Windows Update service is disabled by user And Microsoft Patching is not enabled; will not attempt restart.");

                return;
            }

            _logger.TraceFormat("RestartWuaService => Restarting {0}...", WuaService);

            try
            {
                // Stop comes before restart; if StopWuaService throws, RestartWuaService is
                // skipped but the sleep below still runs.
                _functionProvider.StopWuaService();
                _functionProvider.RestartWuaService();
               
            }

            catch (Exception e)
            {
                _logger.WarnFormat("RestartWuaService => Could not restart {0}. {1}", 
                    WuaService, e);
            }
        
            if (GetPatchDataSecondAttemptSleepInMs > 0)
            {
                Thread.Sleep(GetPatchDataSecondAttemptSleepInMs);
            }
        }

        /// <summary>
        /// Order: choose the scan kind, fetch and sort, retry once after a service restart if a
        /// full scan left WUA errors, then apply error suppression and the found-patches check
        /// before building the full response.
        /// </summary>
        private DTOResponse GetPatchDataResponse()
        {
            UpdateResult updateResult;
            bool fullScan;
            try
            {
                fullScan = DoRealPatchScan();
                
                updateResult = GetPatchData(fullScan);
            
                // Only WUA-kind errors trigger the retry, and only after a full scan; data read
                // from the serialized file is not retried.
                IEnumerable<string> errors = _functionProvider.GetPatchDetectionErrors(PatchDetectionErrorKind.Wua);

                if (errors.Any())
                {
                    if (fullScan)
                    {
                        _logger.ErrorFormat("GetPatchDataResponse => Error in WUA search, running 2nd search");
                        
                        RestartWuaService();

                        updateResult = GetPatchData(fullScan);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, the retry included, degrades to an empty update list so the summary
                // and status entries are still reported.
                _logger.ErrorFormat("GetPatchDataResponse => Error: {0}", e);

                updateResult = new UpdateResult
                {
                    Updates = new UpdateInfo[0]
                };
            }
            
            // Errors of all kinds are checked here. While suppression is active, a run with errors
            // returns a default-constructed DTOResponse instead of the full response.
            var patchStatusErrors = _functionProvider.GetPatchDetectionErrors(PatchDetectionErrorKind.All);

            if (patchStatusErrors.Any() && IsErrorSuppressionInProgress())
            {
                _logger.Trace("GetPatchDataResponse => suppressed error, empty response");

                return new DTOResponse();
            }

            // When the provider reports no patches found for the asset, any scan result is
            // discarded and only empty category entries, zero counts and "0" flags are sent.
            if (!_functionProvider.GetFoundPatchesForAsset())
            {
                updateResult = new UpdateResult
                {
                    Updates = new UpdateInfo[0]
                };
            }
            
            return FullPatchResponse(updateResult);
        }

        /// <summary>
        /// fullScan chooses between a live WUA search and the previously serialized result. Updates
        /// are sorted by ReleaseDate ascending, oldest first, which sets the order of entries in
        /// the detail strings and GUID lists.
        /// </summary>
        private UpdateResult GetPatchData(bool fullScan)
        {
            UpdateResult result;

            if (fullScan)
            {
                _logger.Trace("PatchData => Retrieving updates from wua scan...");
                

                result = _functionProvider.GetUpdates();
            }
            else
            {
                _logger.Trace("PatchData => Retrieving updates from serialized file...");
                
                result = _functionProvider.GetSerializedUpdates();
            }

            try
            {
                // Array.Sort with a Comparison is not stable, so updates sharing a ReleaseDate may
                // come out in any order; a failed sort is logged and the array is returned as it
                // was.
                Array.Sort(result.Updates, (first, second) => DateTime.Compare(first.ReleaseDate, second.ReleaseDate));
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("PatchData => Sorting failed, Continue with unsorted data. Exception:{0}", e);
            }

            return result;
        }

        /// <summary>
        /// Returns true, meaning a live scan, when patch management is off, or when it is on and
        /// DoPostRebootScan returns true; otherwise, or on any exception, the serialized result is
        /// used.
        /// </summary>
        private bool DoRealPatchScan()
        {
            try
            {
                if (_functionProvider.IsPatchManagementEnabled())
                {
                    if (_functionProvider.DoPostRebootScan())
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Suppression lasts GetPatchSuppressionTimeoutMinutes from the saved error update time.
        /// Example: saved at 10:00, now 10:25, timeout 30 gives 25 &lt; 30, so true; at 10:31 it is
        /// false. With no saved time there is no suppression. DateTime subtraction ignores Kind, so
        /// the saved time is compared as if it were local like DateTime.Now.
        /// </summary>
        private bool IsErrorSuppressionInProgress()
        {
            var timestamp = _functionProvider.GetSavedPatchDetectionErrorUpdateTime();

            if (!timestamp.HasValue)
                return false;

            var delta = DateTime.Now - timestamp.Value;
            var patchSuppressionTimeoutMinutes = _functionProvider.GetPatchSuppressionTimeoutMinutes();
            var suppressionInProgress = delta.TotalMinutes < patchSuppressionTimeoutMinutes;

            _logger.TraceFormat(
                "IsErrorSuppressionInProgress => Suppression: [{0}] (comparing time difference [{1:F2}] mins with suppresion time [{2}] mins.)",
                suppressionInProgress,
                delta.TotalMinutes,
                patchSuppressionTimeoutMinutes);

            return suppressionInProgress;
        }

        /// <summary>
        /// Built without T_Data and without DoDelay; the task id is formatted with the invariant
        /// culture.
        /// </summary>
        private DTOResponse MisconfiguredRespose(int taskId, string errorMessage)
        {
            var res = new DTOResponse(
                taskId.ToString(CultureInfo.InvariantCulture),
                Utility.GetCurrentTimeString(),
                errorMessage);
            
            _logger.TraceFormat("MisconfiguredRespose => {0}", res.dumpToString2());

            return res;
        }

        /// <summary>
        /// For each part, an empty message selects the overload that computes status from detection
        /// data and a non-empty one selects the overload that writes the message with threshold -1.
        /// Every call in this class passes null as the first argument.
        /// </summary>
        private DTOResponse MinimumErrorResponse(string cymeviaErrorMessage, string wuaErrorMessage)
        {
            var cookedData = new List<T_Cooked>();

            if (string.IsNullOrEmpty(cymeviaErrorMessage))
            {
                cookedData.AddRange(FillCymeviaResponseData());
            }
            else
            {
                cookedData.AddRange(FillCymeviaResponseData(cymeviaErrorMessage));
            }

            if (string.IsNullOrEmpty(wuaErrorMessage))
            {
                cookedData.AddRange(FillWuaStatusResponseData());
            }
            else
            {
                cookedData.AddRange(FillWuaStatusResponseData(wuaErrorMessage));
            }

            // The sleep comes before LocalScanTime is taken, so the reported time falls after the
            // delay.
            DoDelay();
           
            // _params is non-null here because the callers are reached only after ExecuteImpl
            // parsed the parameters.
            var dtoItem = new T_Data
                          {
                              TaskID = _params.TaskId,
                              LocalScanTime = Utility.GetCurrentTimeString(),
                              Cooked = cookedData.ToArray()
                          };

            var res = new DTOResponse(new[] { dtoItem });

            _logger.TraceFormat("MinimumErrorResponse => {0}", res.dumpToString2());

            return res;
        }

        /// <summary>
        /// Reduced response for unexpected failures: summary, client status and reboot entries,
        /// plus the message as the CymeviaStatus value with threshold -1; no patch lists or
        /// priority values.
        /// </summary>
        private DTOResponse ErrorResponse(string cymeviaErrorMessage)
        {
            var cookedData = new List<T_Cooked>();

            cookedData.AddRange(FillSummaryResponseData());

            cookedData.AddRange(FillWuaStatusResponseData());

            cookedData.AddRange(FillRebootResponseData());

            cookedData.AddRange(FillCymeviaResponseData(cymeviaErrorMessage));

            DoDelay();

            var dtoItem = new T_Data
                          {
                              TaskID = _params.TaskId,
                              LocalScanTime = Utility.GetCurrentTimeString(),
                              Cooked = cookedData.ToArray()
                          };

            var res = new DTOResponse(new[] { dtoItem });

            _logger.TraceFormat("ErrorResponse => {0}", res.dumpToString2());

            return res;
        }

        /// <summary>
        /// Entry order in Cooked: patch lists and counts, summary, client status, reboot, the
        /// FillCymeviaResponseData block, then unsuccessful-installation, missing-by-age and
        /// not-actioned priority values. FillThresholdData is materialised once with ToList, so
        /// every Fill* call sees the same threshold objects.
        /// </summary>
        private DTOResponse FullPatchResponse(UpdateResult updateResult)
        {
            var filledResult = FillThresholdData(updateResult).ToList();

            var cookedData = new List<T_Cooked>();

            cookedData.AddRange(FillPatchResponseData(filledResult));

            cookedData.AddRange(FillSummaryResponseData());

            cookedData.AddRange(FillWuaStatusResponseData());
            
            cookedData.AddRange(FillRebootResponseData());

            cookedData.AddRange(FillCymeviaResponseData());

            cookedData.AddRange(FillUnsuccessfulInstallationThresholdData(filledResult));

            cookedData.AddRange(FillMissingByAgeThresholdData(filledResult));

            cookedData.AddRange(FillNotActionedThresholdData(filledResult));

            DoDelay();

            var dtoItem = new T_Data
                          {
                              TaskID = this._params.TaskId,
                              LocalScanTime = Utility.GetCurrentTimeString(),
                              Cooked = cookedData.ToArray()
                          };

            var res = new DTOResponse(new[] { dtoItem });

            _logger.TraceFormat("FullPatchResponse => {0}", res.dumpToString2());

            return res;
        }

        /// <summary>
        /// Thread.Sleep throws ArgumentOutOfRangeException for a negative span other than -1 ms or
        /// one larger than int.MaxValue ms; such a PatchResponseDelay is logged and skipped instead
        /// of failing the response.
        /// </summary>
        private void DoDelay()
        {
            try
            {
                Thread.Sleep(_patchResponseDelay);
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("Adding artificial delay failed: {0}", e.Message);
            }
        }
        
        /// <summary>
        /// Five string entries in fixed order: download source, then next/last detection,
        /// installation, download and reboot schedules.
        /// </summary>
        private IEnumerable<T_Cooked> FillSummaryResponseData()
        {
            var list = new List<T_Cooked>();

            AddCookedSimple(list, DownloadSourceKey, BuildDownloadSourceString());
            AddCookedSimple(list, NextAndLastDetectionScheduleKey, BuildNextAndLastDetectionScheduleString());
            AddCookedSimple(list, NextAndLastInstallationScheduleKey, BuildNextAndLastInstallationScheduleString());
            AddCookedSimple(list, NextAndLastDownloadScheduleKey, BuildNextAndLastDownloadScheduleString());
            AddCookedSimple(list, NextAndLastRebootScheduleKey, BuildNextAndLastRebootScheduleString());

            return list;
        }
        
        /// <summary>
        /// Error variant: writes only the status text and threshold -1, with no installed-version
        /// entry; an empty message throws ArgumentNullException.
        /// </summary>
        private IEnumerable<T_Cooked> FillWuaStatusResponseData(string error)
        {
            var cookedData = new List<T_Cooked>();

            if (string.IsNullOrEmpty(error)) throw new ArgumentNullException(nameof(error));

            AddCookedSimple(cookedData, WindowsUpdateClientStatusKey, error);
            AddCookedSimple(cookedData, WindowsUpdateClientThresholdKey, -1);

            return cookedData;
        }

        /// <summary>
        /// GetInstalledWUCVersion is called here and again inside GetWindowsUpdateClientStatus. The
        /// threshold is the enum's number as a string, e.g. WARNING gives "0".
        /// </summary>
        private IEnumerable<T_Cooked> FillWuaStatusResponseData()
        {
            var wucMetadata = _wuClientDetector.GetInstalledWUCVersion();
            var cookedData = new List<T_Cooked>();
            AddCookedSimple(cookedData, WindowsUpdateClientInstalledVersionKey, wucMetadata.Version);

            BooleanThresholdStatus wucStatus;
            string wucStatusMessage;
            GetWindowsUpdateClientStatus(out wucStatus, out wucStatusMessage);

            AddCookedSimple(cookedData, WindowsUpdateClientStatusKey, wucStatusMessage);
            AddCookedSimple(cookedData, WindowsUpdateClientThresholdKey, wucStatus.ToString("d"));

            return cookedData;
        }

        /// <summary>
        /// RebootRequiredKey is sent as "1" when a reboot is pending, else "0".
        /// </summary>
        private IEnumerable<T_Cooked> FillRebootResponseData()
        {
            var cookedData = new List<T_Cooked>();

            var pending = _functionProvider.IsPendingReboot();
            AddCookedSimple(cookedData, RebootRequiredKey, pending);

            return cookedData;
        }

        /// <summary>
        /// The version falls back to "Unknown" when the provider returns null; the status is the
        /// given message and the threshold is -1.
        /// </summary>
        private IEnumerable<T_Cooked> FillCymeviaResponseData(string error)
        {
            if (string.IsNullOrEmpty(error)) throw new ArgumentNullException(nameof(error));

            var cookedData = new List<T_Cooked>();

            var version = _functionProvider.GetCYMEVIAVersion();
            var versionString = version == null ? "Unknown" : version.ToString();
            AddCookedSimple(cookedData, CymeviaVersionKey, versionString);
            AddCookedSimple(cookedData, CymeviaStatus, error);
            AddCookedSimple(cookedData, CymeviaThresholdStatus, -1);

            return cookedData;
        }

        /// <summary>
        /// The status starts as "Functional" with NORMAL. Detection errors replace it with the
        /// errors joined by &lt;br/&gt;, with WARNING if patches were still found for the asset and
        /// FAILED otherwise. Warnings then raise NORMAL to WARNING and replace the text, or are
        /// appended after the errors. Example: one error E, no patches found and a warning W give
        /// FAILED with "E&lt;br/&gt;W".
        /// </summary>
        private IEnumerable<T_Cooked> FillCymeviaResponseData()
        {
            var cookedData = new List<T_Cooked>();
            var version = _functionProvider.GetCYMEVIAVersion();

            var versionString = version == null ? "Unknown" : version.ToString();
            AddCookedSimple(cookedData, CymeviaVersionKey, versionString);

            var warning = GetWarningMessage(PatchDetectionErrorKind.Cymevia);

            var errors = PolishingPatchDetectionErrors();
            var status = "Functional";
            var thresholdStatus = BooleanThresholdStatus.NORMAL;

            if (errors.Any())
            {
                if (_functionProvider.GetFoundPatchesForAsset())
                {
                    status = string.Join(Html_Eol, errors);
                    thresholdStatus = BooleanThresholdStatus.WARNING;
                }
                else
                {
                    status = string.Join(Html_Eol, errors);
                    thresholdStatus = BooleanThresholdStatus.FAILED;
                }
            }

            // A warning never lowers FAILED to WARNING; after an error it only adds text.
            if (!string.IsNullOrEmpty(warning))
            {
                if (thresholdStatus == BooleanThresholdStatus.NORMAL)
                {
                    thresholdStatus = BooleanThresholdStatus.WARNING;
                    status = warning;
                }
                else
                {
                    status = $"{status}{Html_Eol}{warning}";
                }

            }

            AddCookedSimple(cookedData, CymeviaStatus, status);
            AddCookedSimple(cookedData, CymeviaThresholdStatus, (int)thresholdStatus);

            return cookedData;
        }

        /// <summary>
        /// Adds a translation in parentheses when both a COM result can be extracted and a lookup
        /// text exists, so error E with lookup T becomes "E (T)"; otherwise the error is kept as it
        /// is. The provider's order and any duplicates are preserved.
        /// </summary>
        private IEnumerable<string> PolishingPatchDetectionErrors()
        {
            var errors = _functionProvider.GetPatchDetectionErrors(PatchDetectionErrorKind.Cymevia);
            var polishedErrors = new List<string>();

            foreach (var error in errors)
            {
                var polishedError = error;
                var comResult = ErrorHandler.ExtractCOMException(error);
                var translation = ErrorHandler.ErrorLookup(error);

                if (!string.IsNullOrEmpty(comResult) &&
                    !string.IsNullOrEmpty(translation))
                {
                    polishedError = polishedError + " (" + translation + ")";
                }

                polishedErrors.Add(polishedError);
            }

            return polishedErrors;
        }

        private IEnumerable<T_Cooked> FillPatchResponseData(IEnumerable<UpdateInfoWithThresholdData> updateInfos)
        {
            // collapse 3rd party and Microsoft errors in a single error count.
            // we have already determined if Microsoft updates are monitored in the service portal.
            var errorCount = updateInfos.Count(x =>
                x.UpdateInfo.Status == UpdateStatus.FailedInstallation &&
                this.IsMonitored(x, countsFailedInstallation: true));

            // The four lists are independent, and a monitored update can appear in several of
            // them. Missing and unsuccessful need their flag to be true, while not-approved and
            // pending need only a day count, which can be 0.
            IList<UpdateInfoWithThresholdData> missingPatches = updateInfos.Where(x => x.MissingThresholdData.HasValue && x.MissingThresholdData.Value).ToList();
            IList<UpdateInfoWithThresholdData> notApprovedPatches = updateInfos.Where(x => x.DaysNotBeenActionedThresholdData.HasValue).ToList();
            IList<UpdateInfoWithThresholdData> unsuccessfulInstallationPatches = updateInfos.Where(x => x.UnsuccessfulIstallationThresholdData.HasValue && x.UnsuccessfulIstallationThresholdData.Value).ToList();
            IList<UpdateInfoWithThresholdData> pendingInstallationPatches = updateInfos.Where(x => x.DaysPendingInstallationThresholdData.HasValue).ToList();
            var cookedData = new List<T_Cooked>();

            AddCookedSimple(cookedData, ErrorCountKey, errorCount);

            // A details entry is added for every key, even when its list is empty. These lists
            // pick third-party updates by IsThirdParty; among the missing filters only
            // definition-file and unknown exclude them, and among the not-approved filters only
            // unknown does, so a third-party update of any other category is listed under both
            // that category's key and the third-party key.
            AddCookedDetailsForMissingPatches(cookedData, MissingSecurityKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.SecurityUpdates)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingCriticalKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.CriticalUpdates)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingSpKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.ServicePacks)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingUpdateKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Updates)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingRollupKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.UpdateRollups)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingFeaturePackKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.FeaturePacks)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingDriverKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Drivers)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingDefinitionFileKey, missingPatches.Where(x => !x.UpdateInfo.IsThirdParty && x.UpdateInfo.Category.Equals(Category.DefinitionUpdates)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingToolsKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Tools)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingUnknownKey, missingPatches.Where(x => !x.UpdateInfo.IsThirdParty && x.UpdateInfo.Category.Equals(Category.Unknown)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingUpgradeKey, missingPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Upgrades)).ToList());
            AddCookedDetailsForMissingPatches(cookedData, MissingThirdPartyKey, missingPatches.Where(x => x.UpdateInfo.IsThirdParty).ToList());

            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedSecurityKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.SecurityUpdates)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedCriticalKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.CriticalUpdates)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedSpKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.ServicePacks)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedUpdateKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Updates)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedRollupKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.UpdateRollups)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedFeaturePackKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.FeaturePacks)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedDriverKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Drivers)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedDefinitionFileKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.DefinitionUpdates)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedUnknownKey, notApprovedPatches.Where(x => !x.UpdateInfo.IsThirdParty && x.UpdateInfo.Category.Equals(Category.Unknown)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedUpgradeKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Upgrades)).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedThirdPartyKey, notApprovedPatches.Where(x => x.UpdateInfo.IsThirdParty).ToList());
            AddCookedDetailsForNotApprovedPatches(cookedData, NotApprovedToolsKey, notApprovedPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Tools)).ToList());

            // The unsuccessful and pending lists pick third-party updates by Category.ThirdParty
            // instead of IsThirdParty, and no filter here excludes third-party updates, so
            // placement depends only on Category.
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationSecurityKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.SecurityUpdates)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationCriticalKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.CriticalUpdates)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationSpKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.ServicePacks)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationUpdateKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Updates)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationRollupKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.UpdateRollups)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationFeaturePackKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.FeaturePacks)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationDriverKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Drivers)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationDefinitionFileKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.DefinitionUpdates)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationUnknownKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Unknown)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationUpgradeKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Upgrades)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationThirdPartyKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.ThirdParty)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(cookedData, UnsuccessfulInstallationToolsKey, unsuccessfulInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Tools)).ToList());

            AddCookedDataForPendingInstallation(cookedData, PendingInstallationSecurityKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.SecurityUpdates)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationCriticalKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.CriticalUpdates)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationSpKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.ServicePacks)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationUpdateKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Updates)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationRollupKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.UpdateRollups)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationFeaturePackKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.FeaturePacks)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationDriverKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Drivers)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationDefinitionFileKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.DefinitionUpdates)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationUnknownKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Unknown)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationUpgradeKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Upgrades)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationThirdPartyKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.ThirdParty)).ToList());
            AddCookedDataForPendingInstallation(cookedData, PendingInstallationToolsKey, pendingInstallationPatches.Where(x => x.UpdateInfo.Category.Equals(Category.Tools)).ToList());

            // If building a GUID list throws, the entries already added stay and the rest are
            // skipped; the error is logged and the response goes on.
            try
            {
                AddCookedSimple(cookedData, ReportingPendingInstallation, string.Join(",", pendingInstallationPatches.Select(x => x.UpdateInfo.UpdateId)));
                AddCookedSimple(cookedData, ReportingMissingByAge, string.Join(",", missingPatches.Select(x => x.UpdateInfo.UpdateId)));
                AddCookedSimple(cookedData, ReportingMissingByMaitenanceWindow, string.Join(",", unsuccessfulInstallationPatches.Select(x => x.UpdateInfo.UpdateId)));
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("FillPatchResponseData => Error in filling Reporting data {0}", e.Message);
            }

            return cookedData;
        }

        /// <summary>
        /// Per priority, "1" if any update with an unsuccessful-installation value belongs to that
        /// priority, else "0"; with patch management off, all three are "0". A category in several
        /// priority lists counts only for the first match in high, medium, low order, and the loop
        /// stops once all three flags are set.
        /// </summary>
        private IEnumerable<T_Cooked> FillUnsuccessfulInstallationThresholdData(IEnumerable<UpdateInfoWithThresholdData> updateInfos)
        {
            var emptyUpdate = new UpdateInfo();
            var cookedData = new List<T_Cooked>();

            bool high = false;
            bool medium = false;
            bool low = false;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                foreach (var updateWithThresholdData in updateInfos)
                {
                    if (updateWithThresholdData.UnsuccessfulIstallationThresholdData != null)
                    {
                        var updateInfo = updateWithThresholdData.UpdateInfo;

                        // Updates equal to a default UpdateInfo, as decided by UpdateInfo.Equals,
                        // are skipped.
                        if (updateInfo.Equals(emptyUpdate))
                        {
                            _logger.Debug("FillUnsuccessfulInstallationThresholdData => skipping empty updateInfo");

                            continue;
                        }
                        // high priority patch
                        if (_params.PriorityHigh.Contains(updateInfo.Category))
                        {
                            if (!high)
                            {
                                _logger.DebugFormat("FillUnsuccessfulInstallationThresholdData => high priority set by {0}", updateInfo.UpdateId);
                            }
                            high = true;
                        }
                        // medium priority patch
                        else if (_params.PriorityMedium.Contains(updateInfo.Category))
                        {
                            if (!medium)
                            {
                                _logger.DebugFormat("FillUnsuccessfulInstallationThresholdData => medium priority set by {0}", updateInfo.UpdateId);
                            }
                            medium = true;
                        }
                        // low priority patch
                        else if (_params.PriorityLow.Contains(updateInfo.Category))
                        {
                            if (!low)
                            {
                                _logger.DebugFormat("FillUnsuccessfulInstallationThresholdData => low priority set by {0}", updateInfo.UpdateId);
                            }
                            low = true;
                        }
                        if (high && medium && low)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                _logger.Debug("FillUnsuccessfulInstallationThresholdData => not monitored");
            }

            AddCookedSimple(cookedData, HighPriorityPatchesUnsuccessfulInstallationKey, high);
            AddCookedSimple(cookedData, MediumPriorityPatchesUnsuccessfulInstallationKey, medium);
            AddCookedSimple(cookedData, LowPriorityPatchesUnsuccessfulInstallationKey, low);

            return cookedData;
        }

        /// <summary>
        /// Same three flags for missing-by-age, but computed whether or not patch management is on
        /// and without an early exit from the loop.
        /// </summary>
        private IEnumerable<T_Cooked> FillMissingByAgeThresholdData(IEnumerable<UpdateInfoWithThresholdData> updateInfos)
        {
            var emptyUpdate = new UpdateInfo();
            var cookedData = new List<T_Cooked>();

            bool high = false;
            bool medium = false;
            bool low = false;
            foreach (var updateWithThresholdData in updateInfos)
            {
                if (updateWithThresholdData.MissingThresholdData != null)
                {
                    var updateInfo = updateWithThresholdData.UpdateInfo;

                    if (updateInfo.Equals(emptyUpdate))
                    {
                        _logger.Debug("FillMissingByAgeThresholdData => skipping empty updateInfo");

                        continue;
                    }
                    // high priority patch
                    if (_params.PriorityHigh.Contains(updateInfo.Category))
                    {
                        if (!high)
                        {
                            _logger.DebugFormat("FillMissingByAgeThresholdData => high priority set by {0}", updateInfo.UpdateId);
                        }
                        high = true;
                    }
                    // medium priority patch
                    else if (_params.PriorityMedium.Contains(updateInfo.Category))
                    {
                        if (!medium)
                        {
                            _logger.DebugFormat("FillMissingByAgeThresholdData => medium priority set by {0}", updateInfo.UpdateId);
                        }
                        medium = true;
                    }
                    // low priority patch
                    else if (_params.PriorityLow.Contains(updateInfo.Category))
                    {
                        if (!low)
                        {
                            _logger.DebugFormat("FillMissingByAgeThresholdData => low priority set by {0}", updateInfo.UpdateId);
                        }
                        low = true;
                    }
                }
            }

            AddCookedSimple(cookedData, HighPriorityPatchesMissingByAgeKey, high);
            AddCookedSimple(cookedData, MediumPriorityPatchesMissingByAgeKey, medium);
            AddCookedSimple(cookedData, LowPriorityPatchesMissingByAgeKey, low);

            return cookedData;
        }

        /// <summary>
        /// Reports the largest not-actioned day count per priority, 0 when there is none. Example:
        /// high-priority updates at 5 and 12 days and a medium one at 3 give high 12, medium 3, low
        /// 0. With patch management off, all three stay 0.
        /// </summary>
        private IEnumerable<T_Cooked> FillNotActionedThresholdData(IEnumerable<UpdateInfoWithThresholdData> updateInfos)
        {
            var emptyUpdate = new UpdateInfo();
            var cookedData = new List<T_Cooked>();

            int high = 0;
            int medium = 0;
            int low = 0;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                foreach (var updateWithThresholdData in updateInfos)
                {
                    if (updateWithThresholdData.DaysNotBeenActionedThresholdData != null)
                    {
                        var updateInfo = updateWithThresholdData.UpdateInfo;

                        if (updateInfo.Equals(emptyUpdate))
                        {
                            _logger.Debug("FillNotActionedThresholdData => skipping empty updateInfo");

                            continue;
                        }
                        int days = updateWithThresholdData.DaysNotBeenActionedThresholdData.Value;
                        // high priority patch
                        if (_params.PriorityHigh.Contains(updateInfo.Category))
                        {
                            // Only a strictly larger count replaces the current maximum, so the
                            // debug log shows each step up.
                            if (high < days)
                            {
                                var msg = $"FillNotActionedThresholdData => highPriorityResult [{high}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {updateInfo.ReleaseDateUtcString}";

                                _logger.Debug(msg);

                                high = days;
                            }
                        }
                        // medium priority patch
                        else if (_params.PriorityMedium.Contains(updateInfo.Category))
                        {
                            if (medium < days)
                            {
                                var msg = $"FillNotActionedThresholdData => mediumPriorityResult [{medium}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {updateInfo.ReleaseDateUtcString}";

                                _logger.Debug(msg);

                                medium = days;
                            }
                        }
                        // low priority patch
                        else if (_params.PriorityLow.Contains(updateInfo.Category))
                        {
                            if (low < days)
                            {
                                var msg = $"FillNotActionedThresholdData => lowPriorityResult [{low}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {updateInfo.ReleaseDateUtcString}";

                                _logger.Debug(msg);

                                low = days;
                            }
                        }
                    }
                }
            }
            else
            {
                _logger.Debug("FillNotActionedThresholdData => not monitored");
            }
            AddCookedSimple(cookedData, HighPriorityPatchesNotActionedKey, high);
            AddCookedSimple(cookedData, MediumPriorityPatchesNotActionedKey, medium);
            AddCookedSimple(cookedData, LowPriorityPatchesNotActionedKey, low);

            return cookedData;
        }

        /// <summary>
        /// Integers use the invariant culture, so a value such as -1 is written the same on every
        /// machine culture.
        /// </summary>
        private void AddCookedSimple(List<T_Cooked> list, string key, int value)
        {
            list.Add(new T_Cooked
                     {
                         ScanDetail = key,
                         CookedData = value.ToString(CultureInfo.InvariantCulture)
                     });
        }

        /// <summary>
        /// The value is stored as given, including null or empty.
        /// </summary>
        private void AddCookedSimple(List<T_Cooked> list, string key, string value)
        {
            list.Add(new T_Cooked
                     {
                         ScanDetail = key,
                         CookedData = value
                     });
        }

        /// <summary>
        /// Booleans are sent as "1"/"0", not as True/False.
        /// </summary>
        private void AddCookedSimple(List<T_Cooked> list, string key, bool value)
        {
            list.Add(new T_Cooked
                     {
                         ScanDetail = key,
                         CookedData = value ? "1" : "0"
                     });
        }

        /// <summary>
        /// Each entry is the key plus _DETAILS_V2, with a value merged by
        /// StringUtilities.MergeStrings from one BuildStringWithThreshold string per update. The
        /// bool? ToString gives "True" here, because only flagged updates are selected.
        /// </summary>
        private void AddCookedDetailsForMissingPatches(List<T_Cooked> list, string key, IList<UpdateInfoWithThresholdData> selected)
        {
            list.Add(new T_Cooked
                     {
                         ScanDetail = key + DetailsV2Suffix,
                         CookedData = StringUtilities.MergeStrings(selected.Select(x => BuildStringWithThreshold(x.UpdateInfo, x.MissingThresholdData.ToString())).ToArray())
                     });
        }

        /// <summary>
        /// The threshold part is the int? day count as text, e.g. "12".
        /// </summary>
        private void AddCookedDetailsForNotApprovedPatches(List<T_Cooked> list, string key, IList<UpdateInfoWithThresholdData> selected)
        {
            list.Add(new T_Cooked
                     {
                         ScanDetail = key + DetailsV2Suffix,
                         CookedData = StringUtilities.MergeStrings(selected.Select(x => BuildStringWithThreshold(x.UpdateInfo, x.DaysNotBeenActionedThresholdData.ToString())).ToArray())
                     });
        }

        /// <summary>
        /// The threshold part is "True" for every selected update, because only flagged ones reach
        /// this list.
        /// </summary>
        private void AddCookedDetailsForUnsuccessfulInstallation(List<T_Cooked> list, string key, IList<UpdateInfoWithThresholdData> selected)
        {
            list.Add(new T_Cooked
                     {
                         ScanDetail = key + DetailsV2Suffix,
                         CookedData = StringUtilities.MergeStrings(selected.Select(x => BuildStringWithThreshold(x.UpdateInfo, x.UnsuccessfulIstallationThresholdData.ToString())).ToArray())
                     });
        }

        /// <summary>
        /// The threshold part is the pending day count, e.g. "3".
        /// </summary>
        private void AddCookedDataForPendingInstallation(List<T_Cooked> list, string key, IList<UpdateInfoWithThresholdData> selected)
        {
            list.Add(new T_Cooked
                     {
                         ScanDetail = key + DetailsV2Suffix,
                         CookedData = StringUtilities.MergeStrings(selected.Select(x => BuildStringWithThreshold(x.UpdateInfo, x.DaysPendingInstallationThresholdData.ToString())).ToArray())
                     });
        }

        /// <summary>
        /// Fields are separated by &lt;*&gt; in the order id, title, threshold, status. Example: id
        /// A, title T, threshold 12, status S gives "A&lt;*&gt;T&lt;*&gt;12&lt;*&gt;S".
        /// </summary>
        private string BuildStringWithThreshold(UpdateInfo updateInfo, string threshold)
        {
            return $"{updateInfo.UpdateId}<*>{updateInfo.Title}<*>{threshold}<*>{updateInfo.StatusString}";
        }

        /// <summary>
        /// True only for updates whose SearchSource is Online; FillDaysNotBeenActioned counts days
        /// only for these.
        /// </summary>
        private bool IsReportedToDravovik(UpdateInfo update)
        {
            return update.SearchSource == SearchSource.Online;
        }

        /// <summary>
        /// Decides whether an update takes part in threshold data. The checks run in order and the
        /// first one that fails excludes the update: failed detection; Microsoft patching off while
        /// patch management is on; third-party patching off; a Microsoft category that is not in
        /// the task's type list; an update that is completely empty; and then, with patch
        /// management on, failed installs (unless countsFailedInstallation, as for the error count),
        /// uninstall-approved patches that are not installed, and declined patches.
        /// </summary>
        private bool IsMonitored(UpdateInfoWithThresholdData updateInfo, bool countsFailedInstallation = false)
        {
            UpdateInfo update = updateInfo.UpdateInfo;
            var approval = updateInfo.Approval;

            if (update.Status == UpdateStatus.FailedDetection)
            {
                return false;
            }

            // Microsoft updates are excluded here only when patch management is on and Microsoft
            // patching is off; with patch management off they stay monitored.
            if (!update.IsThirdParty && _functionProvider.IsPatchManagementEnabled() && !_functionProvider.IsMicrosoftPatchManagementEnabled())
            {
                return false;
            }

            if (update.IsThirdParty && !_functionProvider.IsThirdPartyPatchManagementEnabled())
            {
                return false;
            }

            // Category names are compared case-insensitively with the task's TypeList; third-party
            // updates skip this check.
            if (!_params.TypeList.Contains(update.CategoryString, StringComparer.OrdinalIgnoreCase) && !update.IsThirdParty)
            {
                return false;
            }

            if (string.IsNullOrEmpty(update.UpdateId) && string.IsNullOrEmpty(update.Title) && string.IsNullOrEmpty(update.StatusString))
            {
                _logger.DebugFormat("IsMonitored => Dropping empty UpdateInfo.");

                return false;
            }

            // With patch management on, FailedInstallation updates are left out of the lists, but the
            // error count in FillPatchResponseData still counts them.
            if (_functionProvider.IsPatchManagementEnabled())
            {
                if (update.Status == UpdateStatus.FailedInstallation && !countsFailedInstallation)
                {
                    return false;
                }

                if ((update.Status == UpdateStatus.NotInstalled
                    || update.Status == UpdateStatus.Superseded
                    || !update.IsInstalled) && approval != null && approval.Approval == UninstallApprovalStatus)
                {
                    _logger.DebugFormat("IsMonitored => Skipping uninstalled patch [{0}] status [{1}]", update.Title, update.Status);

                    return false;
                }
                if (approval != null && approval.Approval == DeclinedApprovalStatus)
                {
                    _logger.DebugFormat("IsMonitored => Skipping declined patch [{0}]", update.Title);

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one wrapper per update in result order, including unmonitored ones, which keep
        /// every threshold value null and so drop out of all lists and flags. One timestamp is
        /// taken for the whole pass, so every day count uses the same "now".
        /// </summary>
        private IEnumerable<UpdateInfoWithThresholdData> FillThresholdData(UpdateResult updateResult)
        {
            var updatesWithThresholdData = new List<UpdateInfoWithThresholdData>();
            var approvals = _functionProvider.GetApprovals();
            // A null approvals object is treated as having no approvals.
            var metrics = approvals == null ? new List<Metric>() : approvals.ApprovalsList;
            var approvalDateTimes = _functionProvider.GetApprovalDateTimes();
            var timestamp = DateTime.Now;
            var lastMaintenanceWindowStarts = _functionProvider.LastInstallationMaintenanceWindowTime();

            foreach (var updateInfo in updateResult.Updates)
            {
                // With several metrics for the same Guid, LastOrDefault keeps the last one in the
                // list.
                var updateInfoWithThresholdData = new UpdateInfoWithThresholdData
                {
                    UpdateInfo = updateInfo,
                    Approval = metrics.LastOrDefault(x => x.Guid == updateInfo.UpdateId)
                };
                var metric = updateInfoWithThresholdData.Approval;

                // Approval time is the metric's DateTime, else UtcNow, and is then overridden by
                // the provider's approvalDateTimes entry for the UpdateId when one exists. With
                // neither source, the days since approval come out as 0.
                var approvalDateTimeUtc = metric != null
                    ? metric.DateTime
                    : DateTime.UtcNow;

                DateTime approvalDateTime;
                if (updateInfo.UpdateId != null && approvalDateTimes.TryGetValue(updateInfo.UpdateId, out approvalDateTime))
                {
                    approvalDateTimeUtc = approvalDateTime;
                }

                DateTime? lastInstallationWindowTime = default(DateTime?);
                DateTime dateTime;
                // The last maintenance-window start for the update's category, in local time; null
                // when there is no map or no entry, which turns off the unsuccessful-installation
                // check and the window part of the pending check.
                if (lastMaintenanceWindowStarts != null && updateInfo.CategoryGuid != null && lastMaintenanceWindowStarts.TryGetValue(updateInfo.CategoryGuid, out dateTime))
                {
                    lastInstallationWindowTime = dateTime.ToLocalTime();
                }

                if (IsMonitored(updateInfoWithThresholdData))
                {
                    // The four fill steps do not read each other's results; each one recomputes
                    // its own conditions. ToLocalTime treats an Unspecified-kind value as UTC and
                    // leaves a Local-kind value unchanged.
                    this.FillMissingByAge(updateInfoWithThresholdData, approvalDateTimeUtc.ToLocalTime(), timestamp);
                    this.FillDaysNotBeenActioned(updateInfoWithThresholdData, timestamp);
                    this.FillUnsuccessfulInstallation(updateInfoWithThresholdData, approvalDateTimeUtc.ToLocalTime(), lastInstallationWindowTime);
                    this.FillDaysPendingInstallation(updateInfoWithThresholdData, approvalDateTimeUtc.ToLocalTime(), lastInstallationWindowTime, timestamp);
                }

                updatesWithThresholdData.Add(updateInfoWithThresholdData);
            }

            return updatesWithThresholdData;
        }

        /// <summary>
        /// With patch management on, age is whole days since approval and needs an Install or
        /// Uninstall approval in a pending state; with it off, age is whole days since release.
        /// Example: threshold 7 and approval 7 days 5 hours ago give 7 &gt;= 7, so flagged; 6 days
        /// 23 hours gives 6, not flagged.
        /// </summary>
        private void FillMissingByAge(UpdateInfoWithThresholdData updateInfo, DateTime approvalLocalDateTime, DateTime timestamp)
        {
            int days;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                var diff = timestamp - approvalLocalDateTime;
                days = diff.Days;
                // An update with no approval metric is never flagged as missing while patch
                // management is on.
                if (this.IsMissingMonitoringEnabledForPatchCategory(updateInfo.UpdateInfo.Category) && updateInfo.Approval != null)
                {
                    if (days >= _params.GetDaysBeforeMissingForCategory(updateInfo.UpdateInfo.Category)
                        && (updateInfo.Approval.CurrentState.Equals(Metadata.State.PendingInstall) || updateInfo.Approval.CurrentState.Equals(Metadata.State.PendingUninstall))
                        && (updateInfo.Approval.Approval == InstallApprovalStatus || updateInfo.Approval.Approval == UninstallApprovalStatus))
                    {
                        updateInfo.MissingThresholdData = true;
                    }
                }
            }
            else
            {
                // With patch management off, neither approval nor approval state is checked;
                // release age and the category's monitoring switch decide.
                days = (timestamp - updateInfo.UpdateInfo.ReleaseDate.ToLocalTime()).Days;
                if (this.IsMissingMonitoringEnabledForPatchCategory(updateInfo.UpdateInfo.Category))
                {
                    if (days >= _params.GetDaysBeforeMissingForCategory(updateInfo.UpdateInfo.Category))
                    {
                        updateInfo.MissingThresholdData = true;
                    }
                }
            }
        }

        /// <summary>
        /// A category may sit in more than one priority list; it is enabled if any of its
        /// priorities has the MISSING_BY_AGE key switched on. Keys absent from the map count as
        /// off.
        /// </summary>
        private bool IsMissingMonitoringEnabledForPatchCategory(Category category)
        {
            if (_params.PriorityHigh.Contains(category))
            {
                if (_thresholdMonitoringMap.ContainsKey(HighPriorityPatchesMissingByAgeKey))
                {
                    if (_thresholdMonitoringMap[HighPriorityPatchesMissingByAgeKey])
                    {
                        return true;
                    }
                }
            }
            if (_params.PriorityMedium.Contains(category))
            {
                if (_thresholdMonitoringMap.ContainsKey(MediumPriorityPatchesMissingByAgeKey))
                {
                    if (_thresholdMonitoringMap[MediumPriorityPatchesMissingByAgeKey])
                    {
                        return true;
                    }
                }
            }
            if (_params.PriorityLow.Contains(category))
            {
                if (_thresholdMonitoringMap.ContainsKey(LowPriorityPatchesMissingByAgeKey))
                {
                    if (_thresholdMonitoringMap[LowPriorityPatchesMissingByAgeKey])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs only with patch management on, for updates with no approval metric that are not
        /// installed, not superseded and found by an online search. ReleaseDate is used here
        /// without ToLocalTime.
        /// </summary>
        private void FillDaysNotBeenActioned(UpdateInfoWithThresholdData updateInfo, DateTime timestamp)
        {
            if (_functionProvider.IsPatchManagementEnabled())
            {
                var date = updateInfo.UpdateInfo.ReleaseDate;
                // Release dates before the year 2000 are treated as unset, and the update gets no
                // not-actioned value.
                if (date.Year < 2000)
                {
                    _logger.WarnFormat("FillDaysNotBeenActioned => Skipping null date: {0}, {1}", updateInfo.UpdateInfo.UpdateId, updateInfo.UpdateInfo.Title);

                    // skip
                    return;
                }

                if (updateInfo.Approval == null && !updateInfo.UpdateInfo.IsInstalled)
                {
                    if (!updateInfo.UpdateInfo.IsSuperseded && IsReportedToDravovik(updateInfo.UpdateInfo))
                    {
                        // Whole days since release; e.g. released 12 days 3 hours ago gives 12.
                        updateInfo.DaysNotBeenActionedThresholdData = (timestamp - updateInfo.UpdateInfo.ReleaseDate).Days;
                    }
                }
            }
        }

        /// <summary>
        /// Flagged when the category's unsuccessful-installation monitoring is on, a window time
        /// exists, the update has an Install or Uninstall approval in a pending state, the approval
        /// came before the window start and no installation is running. Example: approved 3 days
        /// ago, window started 1 day ago, still PendingInstall, so flagged.
        /// </summary>
        private void FillUnsuccessfulInstallation(UpdateInfoWithThresholdData updateInfo, DateTime approvalLocalDateTime, DateTime? lastInstallationWindowLocalTime)
        {
            if (_functionProvider.IsPatchManagementEnabled())
            {
                if (this.IsUnsuccessfulInstallationMonitoringEnabledForPatchCategory(updateInfo.UpdateInfo.Category)
                    && lastInstallationWindowLocalTime != null && updateInfo.Approval != null)
                {
                    if (updateInfo.Approval.Approval == InstallApprovalStatus || updateInfo.Approval.Approval == UninstallApprovalStatus)
                    {
                        if (updateInfo.Approval.CurrentState.Equals(Metadata.State.PendingInstall) || updateInfo.Approval.CurrentState.Equals(Metadata.State.PendingUninstall))
                        {
                            if (approvalLocalDateTime < lastInstallationWindowLocalTime && !_functionProvider.IsInstallationInProgress())
                            {
                                updateInfo.UnsuccessfulIstallationThresholdData = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same priority and map lookup as IsMissingMonitoringEnabledForPatchCategory, using the
        /// UNSUCCESSFUL_INSTALLATION keys.
        /// </summary>
        private bool IsUnsuccessfulInstallationMonitoringEnabledForPatchCategory(Category category)
        {
            if (_params.PriorityHigh.Contains(category))
            {
                if (_thresholdMonitoringMap.ContainsKey(HighPriorityPatchesUnsuccessfulInstallationKey))
                {
                    if (_thresholdMonitoringMap[HighPriorityPatchesUnsuccessfulInstallationKey])
                    {
                        return true;
                    }
                }
            }
            if (_params.PriorityMedium.Contains(category))
            {
                if (_thresholdMonitoringMap.ContainsKey(MediumPriorityPatchesUnsuccessfulInstallationKey))
                {
                    if (_thresholdMonitoringMap[MediumPriorityPatchesUnsuccessfulInstallationKey])
                    {
                        return true;
                    }
                }
            }
            if (_params.PriorityLow.Contains(category))
            {
                if (_thresholdMonitoringMap.ContainsKey(LowPriorityPatchesUnsuccessfulInstallationKey))
                {
                    if (_thresholdMonitoringMap[LowPriorityPatchesUnsuccessfulInstallationKey])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Records days since approval for pending, Install- or Uninstall-approved updates only
        /// when neither the missing threshold nor the window condition applies, so such an update
        /// goes to the pending list instead of the missing or unsuccessful ones. Example: threshold
        /// 7, approved 3 days ago, no window since approval gives 3. This window check does not
        /// consult IsInstallationInProgress, so while an installation runs, a patch approved before
        /// the window gets neither value.
        /// </summary>
        private void FillDaysPendingInstallation(UpdateInfoWithThresholdData updateInfo,
                                                 DateTime approvalLocalDateTime,
                                                 DateTime? lastInstallationWindowLocalTime,
                                                 DateTime timestamp)
        {
            if (_functionProvider.IsPatchManagementEnabled()
                && updateInfo.Approval != null)
            {
                if (updateInfo.Approval.CurrentState.Equals(Metadata.State.PendingInstall)
                    || updateInfo.Approval.CurrentState.Equals(Metadata.State.PendingUninstall))
                {
                    if (updateInfo.Approval.Approval == InstallApprovalStatus
                        || updateInfo.Approval.Approval == UninstallApprovalStatus)
                    {
                        // TimeSpan.Days truncates, so 2 days 23 hours counts as 2.
                        int days = (timestamp - approvalLocalDateTime).Days;
                        bool unsuccessfulInstallationThresholdMetric =
                            this.IsUnsuccessfulInstallationMonitoringEnabledForPatchCategory(updateInfo.UpdateInfo.Category)
                            && lastInstallationWindowLocalTime != null
                            && approvalLocalDateTime < lastInstallationWindowLocalTime;
                        bool missingThresholdMetric = false;
                        if (this.IsMissingMonitoringEnabledForPatchCategory(updateInfo.UpdateInfo.Category))
                        {
                            missingThresholdMetric = _params.GetDaysBeforeMissingForCategory(updateInfo.UpdateInfo.Category) <= days;
                        }

                        if (!missingThresholdMetric
                            && !unsuccessfulInstallationThresholdMetric)
                        {
                            updateInfo.DaysPendingInstallationThresholdData = days;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Feeds the installed client version, the SIS-approved managed version, prerequisite
        /// install attempts, WUA errors, a next install event and maintenance-window completion
        /// into WucStatusLookupTable for a status and message, then appends the WUA error text and
        /// any warnings.
        /// </summary>
        public void GetWindowsUpdateClientStatus(out BooleanThresholdStatus wucStatus, out string wucStatusMessage)
        {
            var wucMetadata = _wuClientDetector.GetInstalledWUCVersion();

            var installedWucVersion = new NormalizedVersion(wucMetadata.Version);

            var wucMetadataFromSis = _wuClientDetector.GetManagedWUCMetadataFromSIS();

            // Without a SIS version, the default NormalizedVersion is used in the comparison
            // below.
            var approvedManagedWUCVersion = new NormalizedVersion();
            if (!String.IsNullOrEmpty(wucMetadataFromSis.Version))
                approvedManagedWUCVersion = new NormalizedVersion(wucMetadataFromSis.Version);

            // True when the approved managed client version is higher than the installed one.
            var isManagedInstallerUpdateAvailable = installedWucVersion < approvedManagedWUCVersion;

            int numAttempts = GetPatchPrerequisiteInstallAttempts(wucMetadataFromSis);

            var wuaErrorMessage = GetWuaErrorMessage();

            // Only whether a next install event exists matters to the lookup, not its time.
            var nextInstallEvent = _functionProvider.GetNextInstallEvent() != null;

            var lastMaintenanceWindowIsCompleted = _functionProvider.AgentCompletedInstalledMaintenanceWindow();

            WucStatusLookupTable.GetWucStatus(
                !String.IsNullOrEmpty(wuaErrorMessage),
                nextInstallEvent,
                lastMaintenanceWindowIsCompleted,
                isManagedInstallerUpdateAvailable,
                numAttempts,
                out wucStatus,
                out wucStatusMessage);

            // <br/> is inserted only when both texts are non-empty, so message M and error E give
            // "M<br/>E", and either one alone is kept as it is.
            var glue = string.Empty;
            if (!string.IsNullOrEmpty(wucStatusMessage) && !string.IsNullOrEmpty(wuaErrorMessage)) glue = Html_Eol;

            wucStatusMessage = wucStatusMessage + glue + wuaErrorMessage;

            var wuaWarningMessage = GetWarningMessage(PatchDetectionErrorKind.Wua);
            // Warnings raise NORMAL to WARNING and never lower FAILED. A message that is exactly
            // "Functional" is replaced by the warning; otherwise the warning is appended, with
            // <br/> added only when the message does not already end with one.
            if (!string.IsNullOrEmpty(wuaWarningMessage))
            {
                if (wucStatus == BooleanThresholdStatus.NORMAL)
                {
                    wucStatus = BooleanThresholdStatus.WARNING;
                }

                if ("Functional".Equals(wucStatusMessage))
                {
                    wucStatusMessage = wuaWarningMessage;
                }
                else if (wucStatusMessage.EndsWith(Html_Eol))
                {
                    wucStatusMessage = wucStatusMessage + wuaWarningMessage;
                }
                else
                {
                    wucStatusMessage = wucStatusMessage + Html_Eol + wuaWarningMessage;
                }
            }
        }

        /// <summary>
        /// Looks up a public method with this name on the detector's runtime type and invokes it
        /// with the prerequisite; without one, the provider's count is used. A result that is not
        /// an int becomes 0, and GetMethod throws AmbiguousMatchException if the type has several
        /// public overloads with that name.
        /// </summary>
        private int GetPatchPrerequisiteInstallAttempts(PatchPrerequisite pp)
        {
            var type = _wuClientDetector.GetType();
            MethodInfo getDataMethod = type.GetMethod("GetPatchPrerequisiteInstallAttempts");

            if (getDataMethod == null)
            {
                // For whatever reason, if GetPatchPrerequisiteInstallAttempts isn't part
                // of the IWindowsUpdateClientDetector interface, this will call the method directly.
                return _functionProvider.PatchPrerequisiteNumberOfPreviousInstallationAttempts(pp);
            }

            // Call the method dynamically for DI / mocking
            var numAttempts = getDataMethod.Invoke(_wuClientDetector, new object[] { pp }) as int?;
            
            return numAttempts ?? 0;
        }

        /// <summary>
        /// Empty while suppression is active or when there are no WUA errors. Otherwise the errors
        /// are joined with ", " and followed by KbLinkMessage, with ". " inserted unless the text
        /// already ends with a period; e.g. "A, B." gives "A, B. " followed by the link text.
        /// </summary>
        private string GetWuaErrorMessage()
        {
            if (IsErrorSuppressionInProgress()) return string.Empty;

            var errors = _functionProvider.GetPatchDetectionErrors(PatchDetectionErrorKind.Wua);

            if (!errors.Any())
            {
                return string.Empty;
            }
            var joinedErrors = string.Join(", ", errors);
            var punctuation = joinedErrors.EndsWith(".") ? " " : ". ";
            return joinedErrors + punctuation + KbLinkMessage;
        }

        /// <summary>
        /// Keeps at most three warnings, joined by ",&lt;br/&gt;" and prefixed with "Warnings: ".
        /// Example: five warnings give the first three followed by ", ...(+2)". The warnings
        /// sequence is enumerated up to three times, by Any, Take and Count.
        /// </summary>
        private string GetWarningMessage(PatchDetectionErrorKind kind)
        {
            const int takeFirstXSentences = 3;

            var warnings = _functionProvider.GetPatchDetectionWarnings(kind);

            if (!warnings.Any())
            {
                return string.Empty;
            }

            var firstWarnings = warnings.Take(takeFirstXSentences);

            var joinedWarnings = string.Join(",<br/>", firstWarnings);
            var warningCount = warnings.Count();
            if (warningCount > takeFirstXSentences)
            {
                return $"Warnings: {joinedWarnings}, ...(+{warningCount - takeFirstXSentences})";
            }
            return $"Warnings: {joinedWarnings}";
        }

        /// <summary>
        /// The last time comes from LastSuccessTime under the Windows Update Detect results key.
        /// The next time comes from the provider's detection event with patch management on, or
        /// from the asset detection event, or "--", with it off.
        /// </summary>
        private string BuildNextAndLastDetectionScheduleString()
        {
            var wuScheduleLast = FindLastSuccessfulPatchEventInRegistry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Detect");

            string wuScheduleNext;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                var nextDetectionEvent = _functionProvider.GetNextDetectionEvent();
                wuScheduleNext = (nextDetectionEvent != null)
                               ? _functionProvider.FormatTimeString(nextDetectionEvent.Value)
                               : "Detection window has not been defined.";
            }
            else
            {
                var detectionEvent = _functionProvider.GetNextAssetDetectionEvent();

                wuScheduleNext = (detectionEvent != null) ? _functionProvider.FormatTimeString(detectionEvent.Value) : wucEmptyData;
            }

            return FormatNextAndLastString(wuScheduleNext, wuScheduleLast);
        }
        
        /// <summary>
        /// A running installation is reported before a running download, and the schedule is shown
        /// only when neither is running.
        /// </summary>
        private string BuildNextAndLastInstallationScheduleString()
        {
            var wuScheduleLast = FindLastSuccessfulPatchEventInRegistry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install");

            string wuScheduleNext;

            if (_functionProvider.IsPatchManagementEnabled())
            {
                if (_functionProvider.IsInstallationInProgress())
                {
                    wuScheduleNext = "Patch installation is in progress...";
                }
                else if (_functionProvider.IsDownloadInProgress())
                {
                    wuScheduleNext = "Patch download is in progress...";
                }
                else
                {
                    wuScheduleNext = BuildInstallStatusString();
                }
            }
            else
            {
                wuScheduleNext = wucPatchManagementDisabled;
            }

            return FormatNextAndLastString(wuScheduleNext, wuScheduleLast);
        }

        /// <summary>
        /// Same pattern for downloads, with the Download results key for the last time and the
        /// provider's next download event.
        /// </summary>
        private string BuildNextAndLastDownloadScheduleString()
        {
            var wuScheduleLast = FindLastSuccessfulPatchEventInRegistry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Download");

            string wuScheduleNext;

            if (_functionProvider.IsPatchManagementEnabled())
            {
                var nextDownloadEvent = _functionProvider.GetNextDownloadEvent();

                wuScheduleNext = nextDownloadEvent != null
                                   ? _functionProvider.FormatTimeString(nextDownloadEvent.Value)
                                   : "Download window has not been defined.";
            }
            else
            {
                wuScheduleNext = wucPatchManagementDisabled;
            }

            return FormatNextAndLastString(wuScheduleNext, wuScheduleLast);
        }

        /// <summary>
        /// The last time here comes from the provider's last reboot time instead of the registry.
        /// </summary>
        private string BuildNextAndLastRebootScheduleString()
        {
            var wuScheduleLast = _functionProvider.GetLastRebootTimeUtc();

            var wuScheduleLastString = _functionProvider.FormatTimeString(wuScheduleLast);

            string wuScheduleNext;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                var nextRebootEvent = _functionProvider.GetNextRebootEvent();

                wuScheduleNext = nextRebootEvent != null
                                    ? _functionProvider.FormatTimeString(nextRebootEvent.Value)
                                    : "Reboot window has not been defined.";
            }
            else
            {
                wuScheduleNext = wucPatchManagementDisabled;
            }

            return FormatNextAndLastString(wuScheduleNext, wuScheduleLastString);
        }

        /// <summary>
        /// Example: "Next: X | Last: --" when the registry holds no last time.
        /// </summary>
        private string FormatNextAndLastString(string next, string last)
        {
            return $"Next: {next} | Last: {last}";
        }

        /// <summary>
        /// An immediate-install setting wins over a scheduled next event; without either, a fixed
        /// "not defined" text is returned.
        /// </summary>
        private string BuildInstallStatusString()
        {
            var nextInstallEvent = _functionProvider.GetNextInstallEvent();

            if (_functionProvider.WillInstallPatchesImmediately())
            {
                return "Installation window configured to patch immediately on approval.";
            }

            if (nextInstallEvent != null)
            {
                return _functionProvider.FormatTimeString(nextInstallEvent.Value);
            }

            return "Installation window has not been defined.";
        }

        /// <summary>
        /// Any non-string registry value, null included, gives "--"; a string is passed to
        /// FormatTimeString as it is.
        /// </summary>
        private string FindLastSuccessfulPatchEventInRegistry(string regKey)
        {
            var registryValue = _functionProvider.RegistryGetValue(regKey, "LastSuccessTime");

            if (!(registryValue is string))
            {
                return wucEmptyData;
            }
            
            return _functionProvider.FormatTimeString(registryValue as string);
        }

        /// <summary>
        /// Example: "Microsoft Updates: Windows Update | 3rd Party Updates: Direct from vendors"
        /// when both kinds are enabled and skip-probe is on.
        /// </summary>
        private string BuildDownloadSourceString()
        {
            return $"Microsoft Updates: {GetMsUpdateDownloadStatus()} | 3rd Party Updates: {GetTPDownloadStatus()}";
        }

        /// <summary>
        /// Decision order: unmanaged, not enabled, WSUS only (address or no source), skip-probe, a
        /// known probe source, then the probe-cache-timeout flag, which chooses between a Windows
        /// Update fallback and no source. Below the WSUS branch, GetDownloadSource and both flags
        /// are read before any of them is tested.
        /// </summary>
        private string GetMsUpdateDownloadStatus()
        {
            if (!_functionProvider.IsPatchManagementEnabled())
            {
                return "Unmanaged";
            }
            if (!_functionProvider.IsMicrosoftPatchManagementEnabled())
            {
                return "Not Enabled";
            }

            var patchOnlyUseWsus = _functionProvider.GetPatchOnlyUseWsus();

            if (patchOnlyUseWsus)
            {
                var address = GetWsusAddressAndPort();

                if (!String.IsNullOrEmpty(address))
                    return $"WSUS {address}";

                return "No source (WSUS unavailable)";
            }

            var downloadSource = _functionProvider.GetDownloadSource();

            var probeCacheTimeoutEnabled = _functionProvider.IsProbeCacheTimeoutEnabled();

            var skipProbeRepoEnabled = _functionProvider.IsSkipProbeRepoEnabled();

            if(skipProbeRepoEnabled)
            {
                return "Windows Update";
            }

            if (downloadSource != null)
            {
                return $"Probe {downloadSource}";
            }

            if (!probeCacheTimeoutEnabled)
            {
                return "No source (Probe unavailable, Windows Update not allowed)";
            }

            return "Windows Update (Probe unavailable)";
        }

        /// <summary>
        /// Same order for third-party updates without a WSUS branch; when the probe is unavailable,
        /// direct vendor download is reported only if the probe-cache-timeout flag is on.
        /// </summary>
        private string GetTPDownloadStatus()
        {
            if (!_functionProvider.IsPatchManagementEnabled())
            {
                return "Unmanaged";
            }
            if (!_functionProvider.IsThirdPartyPatchManagementEnabled())
            {
                return "Not Enabled";
            }

            var downloadSource = _functionProvider.GetDownloadSource();

            var probeCacheTimeoutEnabled = _functionProvider.IsProbeCacheTimeoutEnabled();
            var skipProbeRepoEnabled = _functionProvider.IsSkipProbeRepoEnabled();


            if (skipProbeRepoEnabled)
            {
                return "Direct from vendors";
            }

            if (downloadSource != null)
            {
                return $"Probe {downloadSource}";
            }

            if (probeCacheTimeoutEnabled)
            {
                return "Direct from vendors (Probe unavailable)";
            }

            return "No source (Probe unavailable, Direct from vendors not allowed)";                             
        }

        /// <summary>
        /// Reads WUServer from the Windows Update policy key; a missing value gives an empty
        /// string, which GetMsUpdateDownloadStatus reports as no source.
        /// </summary>
        private string GetWsusAddressAndPort()
        {
            var value = _functionProvider.RegistryGetValue("Software\\Policies\\Microsoft\\Windows\\WindowsUpdate\\", "WUServer");

            if (value != null)
            {
                return value.ToString();
            }

            return string.Empty;
        }
    }
}
