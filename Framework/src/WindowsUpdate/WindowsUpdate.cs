using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using dradaria.agent.framework.PatchManagement.Persistence;
using dradaria.agent.framework.util;
using Microsoft.Win32;
using WUApiLib;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Update classifications. The names are the server's: they build the Priority_name task
    /// parameters and the patch type list.
    /// </summary>
    public enum Category
    {
        SecurityUpdates,
        CriticalUpdates,
        ServicePacks,
        Updates,
        UpdateRollups,
        FeaturePacks,
        Drivers,
        DefinitionUpdates,
        Tools,
        Unknown,
        Upgrades,
        ThirdParty
    }

    public enum UpdateStatus
    {
        NotInstalled,
        Installed,
        Superseded,
        FailedInstallation,
        FailedDetection
    }

    public enum SearchSource
    {
        Online,
        Offline
    }

    public enum WindowsUpdateClient
    {
        WUA
    }

    /// <summary>
    /// One update as a search found it.
    /// </summary>
    public class UpdateInfo
    {
        public string UpdateId { get; set; }
        public string Title { get; set; }
        public DateTime ReleaseDate { get; set; }
        public Category Category { get; set; }
        public string CategoryGuid { get; set; }
        public UpdateStatus Status { get; set; }
        public SearchSource SearchSource { get; set; }
        public bool IsThirdParty { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsSuperseded { get; set; }

        public string CategoryString { get { return Category.ToString(); } }
        public string StatusString { get { return Status.ToString(); } }
        public string ReleaseDateUtcString { get { return ReleaseDate.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); } }

        public override bool Equals(object obj)
        {
            UpdateInfo other = obj as UpdateInfo;
            return other != null && UpdateId == other.UpdateId && Title == other.Title && ReleaseDate == other.ReleaseDate
                && Category == other.Category && CategoryGuid == other.CategoryGuid && Status == other.Status
                && SearchSource == other.SearchSource && IsThirdParty == other.IsThirdParty
                && IsInstalled == other.IsInstalled && IsSuperseded == other.IsSuperseded;
        }

        public override int GetHashCode()
        {
            return (UpdateId ?? "").GetHashCode() ^ (Title ?? "").GetHashCode();
        }
    }

    public class UpdateResult
    {
        public UpdateInfo[] Updates { get; set; }
    }

    /// <summary>
    /// Errors of the last patch detection ("[WUA001] ...", "[CYMEVIA008] ...") and when they
    /// were saved, local time.
    /// </summary>
    public class PatchDetectionError
    {
        public DateTime? ErrorTimeLocal { get; set; }
        public IEnumerable<string> Errors { get; set; } = new List<string>();
        public bool FoundPatchesForAsset { get; set; } = true;
    }

    /// <summary>
    /// A version of the Windows Update client.
    /// </summary>
    public class PatchPrerequisite
    {
        public string Version { get; set; }
    }

    public interface IWindowsUpdateClientDetector
    {
        PatchPrerequisite GetInstalledWUCVersion();
        PatchPrerequisite GetManagedWUCMetadataFromSIS();
    }

    /// <summary>
    /// The installed Windows Update client (from the agent API) and the version the server
    /// approves for it.
    /// </summary>
    public class WindowsUpdateClientDetector : IWindowsUpdateClientDetector
    {
        private readonly IAgentLog _logger;

        public WindowsUpdateClientDetector(IAgentLog logger)
        {
            _logger = logger;
        }

        public PatchPrerequisite GetInstalledWUCVersion()
        {
            return new PatchPrerequisite { Version = (string)new WindowsUpdateAgentInfoClass().GetInfo("ProductVersionString") };
        }

        public PatchPrerequisite GetManagedWUCMetadataFromSIS()
        {
            return new PatchPrerequisite { Version = global::PatchManager.PatchManager.Instance.ManagedWUCVersion };
        }
    }

    /// <summary>
    /// Searches Windows Update through its agent API and keeps the last search for
    /// SerializedUpdates (LastScan.json in the configuration folder). A failed search is saved
    /// as a "[WUA001]" detection error.
    /// </summary>
    public class WindowsUpdate
    {
        private const string LastScanFile = "LastScan.json";
        private const string RebootRequiredKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";

        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(WindowsUpdate)));

        public static readonly WindowsUpdate Instance = new WindowsUpdate();

        /// <summary>
        /// Searches online; includeInstalled adds the installed updates, serialize keeps the result
        /// for SerializedUpdates.
        /// </summary>
        public UpdateResult Updates(WindowsUpdateClient client, bool includeInstalled, bool serialize)
        {
            PatchDetectionErrorProvider errors = new PatchDetectionErrorProvider(Logger);
            UpdateResult result;
            try
            {
                IUpdateSearcher searcher = new UpdateSessionClass().CreateUpdateSearcher();
                searcher.Online = true;
                List<IUpdate> found = searcher.Search(includeInstalled ? "" : "IsInstalled=0").Updates.Cast<IUpdate>().ToList();
                // The newest history entry of each update tells whether its last installation failed.
                Dictionary<string, OperationResultCode> lastResults = searcher.QueryHistory(0, searcher.GetTotalHistoryCount())
                    .GroupBy(h => h.UpdateIdentity.UpdateID).ToDictionary(g => g.Key, g => g.First().ResultCode);
                HashSet<string> superseded = new HashSet<string>(found.SelectMany(u => u.SupersededUpdateIDs));
                result = new UpdateResult { Updates = found.Select(u => ToUpdateInfo(u, lastResults, superseded)).ToArray() };
            }
            catch (COMException e)
            {
                errors.SaveWuaError(string.Format("[WUA001] Windows Update search failed: 0x{0:X8} {1}", e.ErrorCode, e.Message));
                throw;
            }
            errors.SaveSearchSucceeded(result.Updates.Length > 0);
            if (serialize)
                ConfigFile.Write(LastScanFile, result);
            return result;
        }

        private static UpdateInfo ToUpdateInfo(IUpdate update, Dictionary<string, OperationResultCode> lastResults, HashSet<string> superseded)
        {
            ICategory classification = update.Categories.FirstOrDefault(c => c.Type == "UpdateClassification");
            Category category;
            if (classification == null || !Enum.TryParse(classification.Name.Replace(" ", ""), true, out category))
                category = Category.Unknown;
            string id = update.Identity.UpdateID;
            OperationResultCode lastResult;
            bool isSuperseded = superseded.Contains(id);
            UpdateStatus status = update.IsInstalled ? UpdateStatus.Installed
                : lastResults.TryGetValue(id, out lastResult) && lastResult == OperationResultCode.orcFailed ? UpdateStatus.FailedInstallation
                : isSuperseded ? UpdateStatus.Superseded
                : UpdateStatus.NotInstalled;
            return new UpdateInfo
            {
                UpdateId = id,
                Title = update.Title,
                ReleaseDate = update.LastDeploymentChangeTime,
                Category = category,
                CategoryGuid = classification == null ? null : classification.CategoryID,
                Status = status,
                SearchSource = SearchSource.Online,
                IsThirdParty = category == Category.ThirdParty,
                IsInstalled = update.IsInstalled,
                IsSuperseded = isSuperseded
            };
        }

        /// <summary>
        /// The last search kept by Updates; no updates before the first one.
        /// </summary>
        public UpdateResult SerializedUpdates(WindowsUpdateClient client)
        {
            UpdateResult result = ConfigFile.Read<UpdateResult>(LastScanFile);
            result.Updates = result.Updates ?? new UpdateInfo[0];
            return result;
        }

        /// <summary>
        /// Windows Update marks an installation that needs a restart with its RebootRequired key.
        /// </summary>
        public bool IsRebootAfterLastInstall()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RebootRequiredKey))
            {
                return key != null;
            }
        }
    }
}
