using System;
using System.Collections.Generic;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.util;
using dradaria.agent.framework.WindowsUpdate;

namespace dradaria.agent.module.PatchMonitoringModule
{
    /// <summary>
    /// Gives the patch monitor its settings, schedule, registry and service operations, so that
    /// callers do not depend on where each value comes from.
    /// </summary>
    public interface IPatchMonitorFunctionProvider
    {
        // PMC Settings
        int GetPatchSuppressionTimeoutMinutes();

        // PMC API
        UpdateResult GetUpdates();

        UpdateResult GetSerializedUpdates();
        
        bool IsPendingReboot();

        DateTime GetLastRebootTimeUtc();

        // try to get updates from AgentCache
        bool IsSkipProbeRepoEnabled();
        
        /// <summary>
        /// Called for its side effect on patch sync flags; nothing is returned to confirm it.
        /// </summary>
        void TurnOffPatchSynFlags();

        // check if the WUA service is running or starting up
        bool IsWuaServiceRunning();

        // check if the WUA service is disabled
        bool IsWuaServiceDisabled();

        // stop the WUA service and make sure it is stopped
        void StopWuaService();

        // restart the Wua service (running or disabled)
        void RestartWuaService();

        // check if PM is enabled via provisionPatchAsset flag
        bool IsPatchManagementEnabled();

        // check if MS Patch management is enabled
        bool IsMicrosoftPatchManagementEnabled();

        // check if Third Party Patch management is enabled
        bool IsThirdPartyPatchManagementEnabled();

        bool DoPostRebootScan();

        // "approvals"
        Approvals GetApprovals();

        // "approvalTimes"
        Dictionary<string, DateTime> GetApprovalDateTimes();
        
        /// <summary>
        /// Null means no update time for detection errors is stored.
        /// </summary>
        DateTime? GetSavedPatchDetectionErrorUpdateTime();

        /// <summary>
        /// The kind value is a flag set, so All asks for the errors of every kind at once.
        /// </summary>
        IEnumerable<string> GetPatchDetectionErrors(PatchDetectionErrorKind kind);

        IEnumerable<string> GetPatchDetectionWarnings(PatchDetectionErrorKind kind);

        bool GetFoundPatchesForAsset();

        // For "Next_Install_Event"
        DateTime? GetNextInstallEvent();

        // For "Next_Detection_Event"
        DateTime? GetNextDetectionEvent();

        // For "Next_Download_Event"
        DateTime? GetNextDownloadEvent();

        // For "Next_Reboot_Event"
        DateTime? GetNextRebootEvent();

        // For "NextAssetScanDate"
        DateTime? GetNextAssetDetectionEvent();

        //  Registry Helpers
        object RegistryGetValue(string subKey, string name);
        /// <summary>
        /// The value is always written as a string, whatever type RegistryGetValue later reads
        /// back.
        /// </summary>
        void RegistrySetValue(string subKey, string name, string value);

        // Current Data:
        bool IsInstallationInProgress();

        bool IsDownloadInProgress();

        bool WillInstallPatchesImmediately();

        bool AgentCompletedInstalledMaintenanceWindow();

        bool GetPatchOnlyUseWsus();

        /// <summary>
        /// DownloadSource value as int, matching the values of DownloadSources lookup table in DB.
        /// Specified in installPatches.xml
        /// </summary>
        /// <returns></returns>
        string GetDownloadSource();

        bool IsProbeCacheTimeoutEnabled();
        bool PatchPrerequisiteCanBeInstalled(PatchPrerequisite prerequisite);
        /// <summary>
        /// The count fed to the Windows Update client status lookup, which clamps it to the range
        /// 0..2.
        /// </summary>
        int PatchPrerequisiteNumberOfPreviousInstallationAttempts(PatchPrerequisite prerequisite);
        Dictionary<string, DateTime> LastInstallationMaintenanceWindowTime();
        bool InstallationMaintenanceWindowExists();
        string FormatTimeString(DateTime date);
        /// <summary>
        /// Overload for dates that are already strings, so callers need not parse them first.
        /// </summary>
        string FormatTimeString(string strDate);

        NormalizedVersion GetCYMEVIAVersion();
    }
}
