using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace PatchManager
{
    /// <summary>
    /// The agent's patch management state as its server set it and its patch jobs left it
    /// (PatchManagement.json in the configuration folder, read on each call).
    /// </summary>
    public class PatchManagementState
    {
        public bool PatchManagementEnabled { get; set; }
        public bool MicrosoftPatchManagementEnabled { get; set; }
        public bool ThirdPartyPatchManagementEnabled { get; set; }
        public bool InstallingUpdates { get; set; }
        public bool DownloadingUpdates { get; set; }
        public bool ProbeCacheTimeoutEnabled { get; set; }
        public bool InstallImmediately { get; set; }
        public string DownloadSource { get; set; }
        public DateTime? NextInstallEvent { get; set; }
        public DateTime? NextDetectionEvent { get; set; }
        public DateTime? NextAssetDetectionEvent { get; set; }
        public DateTime? NextDownloadEvent { get; set; }
        public DateTime? NextRebootEvent { get; set; }
        public bool CompletedInstalledMaintenanceWindow { get; set; }
        /// <summary>
        /// Start of the last installation window of each category GUID, UTC.
        /// </summary>
        public Dictionary<string, DateTime> LastInstallationMaintenanceWindowTime { get; set; } = new Dictionary<string, DateTime>();
        public bool DoRealPatchScan { get; set; } = true;
        public string ManagedWUCVersion { get; set; }
        public int WUCInstallAttempts { get; set; }
    }

    public class PatchManager
    {
        public static readonly PatchManager Instance = new PatchManager();

        internal static PatchManagementState State
        {
            get { return ConfigFile.Read<PatchManagementState>("PatchManagement.json"); }
        }

        public bool IsPatchManagementEnabled { get { return State.PatchManagementEnabled; } }
        public bool IsMicrosoftPatchManagementEnabled { get { return State.MicrosoftPatchManagementEnabled; } }
        public bool IsThirdPartyPatchManagementEnabled { get { return State.ThirdPartyPatchManagementEnabled; } }
        public bool InstallingUpdates { get { return State.InstallingUpdates; } }
        public bool DownloadingUpdates { get { return State.DownloadingUpdates; } }
        public bool IsProbeCacheTimeoutEnabled { get { return State.ProbeCacheTimeoutEnabled; } }
        public DateTime? NextInstallEvent { get { return State.NextInstallEvent; } }
        public DateTime? NextDetectionEvent { get { return State.NextDetectionEvent; } }
        public DateTime? NextAssetDetectionEvent { get { return State.NextAssetDetectionEvent; } }
        public string DownloadSource { get { return State.DownloadSource; } }
        public bool DoRealPatchScan { get { return State.DoRealPatchScan; } }
        public string ManagedWUCVersion { get { return State.ManagedWUCVersion; } }
        public int WUCInstallAttempts { get { return State.WUCInstallAttempts; } }

        public DateTime? GetNextDownloadEvent(IAgentLog logger)
        {
            return State.NextDownloadEvent;
        }

        public DateTime? GetNextRebootEvent(IAgentLog logger)
        {
            return State.NextRebootEvent;
        }

        public bool WillInstallPatchesImmediately()
        {
            return State.InstallImmediately;
        }
    }

    public class MaintenanceWindowMngr
    {
        public static readonly MaintenanceWindowMngr Instance = new MaintenanceWindowMngr();

        public bool AgentCompletedInstalledMaintenanceWindow()
        {
            return PatchManager.State.CompletedInstalledMaintenanceWindow;
        }

        public Dictionary<string, DateTime> LastInstallationMaintenanceWindowTime()
        {
            return PatchManager.State.LastInstallationMaintenanceWindowTime;
        }
    }
}

namespace PatchErrorCode
{
    /// <summary>
    /// Windows Update error codes (HRESULTs) in error texts and what they mean.
    /// </summary>
    public static class ErrorHandler
    {
        private static readonly Dictionary<uint, string> Texts = new Dictionary<uint, string>
        {
            { 0x8024402C, "The proxy or target server name cannot be resolved" },
            { 0x8024401C, "The request to the server timed out" },
            { 0x80244022, "The server is unavailable (HTTP 503)" },
            { 0x80244019, "The requested file was not found on the server (HTTP 404)" },
            { 0x8024001E, "The service or system was shutting down" },
            { 0x80240016, "Another installation is in progress" },
            { 0x80072EE2, "The operation timed out" },
            { 0x80072EFD, "A connection with the server could not be established" },
            { 0x80070422, "The service is disabled" },
            { 0x80070005, "Access is denied" }
        };

        /// <summary>
        /// The first "0x" and eight hex digits in the text, or "".
        /// </summary>
        public static string ExtractCOMException(string error)
        {
            Match match = Regex.Match(error ?? "", @"0x[0-9A-Fa-f]{8}");
            return match.Success ? match.Value : "";
        }

        /// <summary>
        /// The meaning of the error code in the text, or "" when it has none or is unknown.
        /// </summary>
        public static string ErrorLookup(string error)
        {
            string code = ExtractCOMException(error);
            string text;
            return code.Length > 0 && Texts.TryGetValue(uint.Parse(code.Substring(2), NumberStyles.HexNumber), out text) ? text : "";
        }
    }
}

namespace dradaria.agent.Reboot
{
    /// <summary>
    /// Holds the namespace the patch monitor imports.
    /// </summary>
    internal static class RebootNamespace
    {
    }
}

namespace dradaria.agent.framework.Eventing
{
    /// <summary>
    /// Holds the namespace the patch monitor imports.
    /// </summary>
    internal static class EventingNamespace
    {
    }
}
