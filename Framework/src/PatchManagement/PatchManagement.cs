using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.util;
using dradaria.agent.framework.WindowsUpdate;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    public class Metadata
    {
        public enum State
        {
            PendingInstall,
            PendingUninstall,
            Installed,
            Uninstalled
        }
    }

    /// <summary>
    /// The server's approval of one update: Install, Uninstall or Declined, given at DateTime
    /// (UTC), and where the agent is with it.
    /// </summary>
    public class Metric
    {
        public string Guid { get; set; }
        public DateTime DateTime { get; set; }
        public Metadata.State CurrentState { get; set; }
        public string Approval { get; set; }
    }

    public class Approvals
    {
        public List<Metric> ApprovalsList { get; set; } = new List<Metric>();
    }

    public enum MaintenanceDataType
    {
        PatchInstall
    }

    public enum MaintenanceDataAction
    {
        WindowRun,
        Start
    }

    public class MaintenanceAction
    {
        public string Action { get; set; }
    }

    public class MaintenanceFeature
    {
        public string Feature { get; set; }
        public IEnumerable<MaintenanceAction> Actions { get; set; } = new List<MaintenanceAction>();
    }

    public class MaintenanceSchedule
    {
        public string ScheduleID { get; set; }
        public IEnumerable<MaintenanceFeature> MaintenanceFeatures { get; set; } = new List<MaintenanceFeature>();
    }

    public class MaintenanceSchedules
    {
        public List<MaintenanceSchedule> Schedules { get; set; }
    }

    /// <summary>
    /// The maintenance schedules the server gave the agent, as their JSON text
    /// (MaintenanceSchedules.json in the configuration folder; empty when there is none).
    /// </summary>
    public class AgentMaintenanceSchedules
    {
        public static readonly AgentMaintenanceSchedules Instance = new AgentMaintenanceSchedules();

        public string MaintenanceSchedules
        {
            get
            {
                string path = ConfigFile.PathOf("MaintenanceSchedules.json");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }
    }
}

namespace dradaria.agent.framework.PatchManagement.Managers
{
    /// <summary>
    /// The approvals the server gave the agent (Approvals.json in the configuration folder).
    /// </summary>
    public class ApprovalsMngr
    {
        public static readonly ApprovalsMngr Instance = new ApprovalsMngr();

        public Approvals CurrentApprovals()
        {
            return ConfigFile.Read<Approvals>("Approvals.json");
        }

        /// <summary>
        /// The time of the latest approval of each update, UTC.
        /// </summary>
        public Dictionary<string, DateTime> GetApprovalDateTimes()
        {
            return CurrentApprovals().ApprovalsList.GroupBy(m => m.Guid).ToDictionary(g => g.Key, g => g.Max(m => m.DateTime));
        }
    }

    /// <summary>
    /// Whether the next patch monitoring run must search Windows Update itself (after a reboot)
    /// rather than read the last search.
    /// </summary>
    public class PostRebootScanMngr
    {
        public static readonly PostRebootScanMngr Instance = new PostRebootScanMngr();

        public bool DoRealPatchScan
        {
            get { return global::PatchManager.PatchManager.Instance.DoRealPatchScan; }
        }
    }

    /// <summary>
    /// Installation of the managed Windows Update client.
    /// </summary>
    public class WUAMngr
    {
        /// <summary>
        /// true when the approved client version is newer than the installed one.
        /// </summary>
        public bool CanBeInstalled(PatchPrerequisite prerequisite)
        {
            PatchPrerequisite installed = new WindowsUpdateClientDetector(null).GetInstalledWUCVersion();
            return !string.IsNullOrEmpty(prerequisite.Version)
                && new TelriLin.Contracts.Common.NormalizedVersion(installed.Version) < new TelriLin.Contracts.Common.NormalizedVersion(prerequisite.Version);
        }

        public void CheckPreviousInstallationAttempts(PatchPrerequisite prerequisite, out int numberOfAttempts)
        {
            numberOfAttempts = global::PatchManager.PatchManager.Instance.WUCInstallAttempts;
        }
    }
}

namespace dradaria.agent.framework.PatchManagement.Persistence
{
    /// <summary>
    /// The errors of the last patch detection (PatchDetectionError.json in the configuration
    /// folder), written by the Windows Update search and the patch engine.
    /// </summary>
    public class PatchDetectionErrorProvider
    {
        private const string FileName = "PatchDetectionError.json";
        private readonly IAgentLog _logger;

        public PatchDetectionErrorProvider(IAgentLog logger)
        {
            _logger = logger;
        }

        public PatchDetectionError ReadConfiguration()
        {
            return ConfigFile.Read<PatchDetectionError>(FileName);
        }

        /// <summary>
        /// Whether the last detection found patches for this machine.
        /// </summary>
        public bool GetFoundPatchesForAsset()
        {
            return ReadConfiguration().FoundPatchesForAsset;
        }

        /// <summary>
        /// Replaces the saved Windows Update errors with this one. The time is stamped only when no
        /// Windows Update error is saved yet, so the suppression window runs from the first one.
        /// </summary>
        public void SaveWuaError(string error)
        {
            PatchDetectionError saved = ReadConfiguration();
            if (!saved.Errors.Any(e => e.StartsWith("[WUA")))
                saved.ErrorTimeLocal = DateTime.Now;
            saved.Errors = saved.Errors.Where(e => !e.StartsWith("[WUA")).Concat(new[] { error }).ToList();
            ConfigFile.Write(FileName, saved);
        }

        /// <summary>
        /// Clears the saved Windows Update errors after a search that worked.
        /// </summary>
        public void SaveSearchSucceeded(bool foundPatches)
        {
            PatchDetectionError saved = ReadConfiguration();
            saved.Errors = saved.Errors.Where(e => !e.StartsWith("[WUA")).ToList();
            saved.FoundPatchesForAsset = foundPatches;
            ConfigFile.Write(FileName, saved);
        }
    }
}

namespace dradaria.agent.framework.PatchManagement.CYMEVIAWrapper
{
    /// <summary>
    /// The patch engine (CYMEVIA); its version is read from its installation.
    /// </summary>
    public class CYMEVIAWrapper
    {
    }
}

namespace dradaria.agent.framework.PatchManagement.Utilities
{
    public static class StringUtilities
    {
        /// <summary>
        /// Joins the entries of a cooked list value with the list separator "&lt;|&gt;".
        /// </summary>
        public static string MergeStrings(string[] values)
        {
            return string.Join("<|>", values);
        }
    }
}
