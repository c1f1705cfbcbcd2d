using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.PatchMonitoringModule;
using Microsoft.Win32;
using Xunit;

namespace Dradaria.Tests
{
    /// <summary>
    /// Runs the patch monitor's PatchMonitorV2.Execute on data files that stand for the device: the agent's
    /// patch files in the configuration folder, Windows Update data for the WUApiLib stand-in and
    /// the wuauserv entry of the WMI stand-in.
    /// </summary>
    public class PatchMonitorTests
    {
        private const string Security = "0fa1201d-4330-4fa8-8ae9-b877473b6441";
        private const string RebootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Config = Path.Combine(Base, "config");

        public PatchMonitorTests()
        {
            if (Directory.Exists(Config))
                Directory.Delete(Config, true);
            Directory.CreateDirectory(Config);
            Environment.SetEnvironmentVariable("WUAPI_UPDATES_FILE", Path.Combine(Config, "updates.xml"));
            Service("Auto", "Running");
            Updates("");
            Errors("");
        }

        private static void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Config, name), text);
        }

        private static void Service(string startMode, string state)
        {
            string path = Path.Combine(Base, "wmi-data.xml");
            XDocument wmi = XDocument.Load(path);
            XElement wuauserv = wmi.Descendants("instance").First(i => (string)i.Attribute("Name") == "wuauserv");
            wuauserv.SetAttributeValue("StartMode", startMode);
            wuauserv.SetAttributeValue("State", state);
            wmi.Save(path);
        }

        private static void PatchManagement(bool enabled)
        {
            Write("PatchManagement.json", "{ \"PatchManagementEnabled\": " + enabled.ToString().ToLower() + ", \"MicrosoftPatchManagementEnabled\": true, "
                + "\"LastInstallationMaintenanceWindowTime\": { \"" + Security + "\": \"2025-06-01T02:00:00Z\" }, \"ManagedWUCVersion\": \"7.9.9600.18970\" }");
            Write("PatchConfig.xml", "<Profile><PendingReboot>0</PendingReboot></Profile>");
        }

        private static void Updates(string updates)
        {
            Write("updates.xml", "<WindowsUpdate AgentVersion=\"7.9.9600.18970\">" + updates + "</WindowsUpdate>");
        }

        private static void Errors(string errors)
        {
            Write("PatchDetectionError.json", "{ \"ErrorTimeLocal\": \"2020-01-01T00:00:00\", \"Errors\": [" + errors + "] }");
        }

        private static Dictionary<string, string> Run(params string[] parameters)
        {
            var table = new Hashtable
            {
                { "Patch_Type_List", "SecurityUpdates,CriticalUpdates,Updates" },
                { "Priority_SecurityUpdates", "high" }, { "Priority_CriticalUpdates", "medium" }, { "Priority_Updates", "low" },
                { "Days_Before_Missing_High", "7" }, { "Days_Before_Missing_Medium", "14" }, { "Days_Before_Missing_Low", "30" }
            };
            for (int i = 0; i < parameters.Length; i += 2)
                table[parameters[i]] = parameters[i + 1];
            var thresholds = new[] { "HIGH_PRIORITY_PATCHES_MISSING_BY_AGE", "HIGH_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION", "MEDIUM_PRIORITY_PATCHES_NOT_ACTIONED" }
                .ToDictionary(k => k, k => new ThresholdParams { Monitoringtypeon = true });
            var monitor = new PatchMonitorV2 { PatchResponseDelay = TimeSpan.Zero, GetPatchDataSecondAttemptSleepInMs = 0 };

            DTOResponse response = monitor.Execute(new DTORequest(41, table, thresholds));
            if (response.Data.Length == 0)
                return null;

            T_Data data = Assert.Single(response.Data);
            Assert.Equal(41, data.TaskID);
            var cooked = (data.Cooked ?? new T_Cooked[0]).ToDictionary(c => c.ScanDetail, c => c.CookedData);
            cooked["ErrorMessage"] = data.ErrorMessage;
            return cooked;
        }

        [Fact]
        public void ApprovedPatchPastThreshold_IsMissingByAge_UnapprovedIsNotActioned()
        {
            PatchManagement(true);
            Write("Approvals.json", "{ \"ApprovalsList\": [ { \"Guid\": \"sec-1\", \"DateTime\": \"2025-02-01T00:00:00Z\", \"CurrentState\": \"PendingInstall\", \"Approval\": \"Install\" } ] }");
            Updates("<Update Id=\"sec-1\" Title=\"Security fix\" ReleaseDate=\"2025-01-14\" Category=\"Security Updates\" CategoryId=\"" + Security + "\" />"
                + "<Update Id=\"crit-1\" Title=\"Critical fix\" ReleaseDate=\"2024-01-01\" Category=\"Critical Updates\" />");

            var cooked = Run();

            Assert.Equal("1", cooked["HIGH_PRIORITY_PATCHES_MISSING_BY_AGE"]);
            Assert.Equal("sec-1", cooked["MISSING_BY_AGE_GUIDS"]);
            Assert.Equal("1", cooked["HIGH_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION"]);
            Assert.Equal(((DateTime.Now - new DateTime(2024, 1, 1)).Days).ToString(), cooked["MEDIUM_PRIORITY_PATCHES_NOT_ACTIONED"]);
            Assert.StartsWith("crit-1<*>Critical fix<*>", cooked["PATCH_NOT_APPROVED_CRITICAL_DETAILS_V2"]);
        }

        [Fact]
        public void FailedInstallationAndPendingReboot_Show()
        {
            PatchManagement(true);
            Updates("<Update Id=\"upd-1\" Title=\"Update\" ReleaseDate=\"2025-03-11\" Category=\"Updates\" />"
                + "<History UpdateId=\"upd-1\" Result=\"Failed\" Date=\"2025-04-02T03:00:00Z\" />");
            Registry.LocalMachine.CreateSubKey(RebootKey).Close();
            try
            {
                var cooked = Run();

                Assert.Equal("1", cooked["PATCH_WITHERROR_COUNT_V2"]);
                Assert.Equal("1", cooked["REBOOT_REQUIRED_V2"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(RebootKey, false);
            }
        }

        [Fact]
        public void PatchConfigWithoutPendingReboot_IsNoReboot()
        {
            PatchManagement(true);
            Write("PatchConfig.xml", "<Profile><ProbeCacheTimeoutInMins>30</ProbeCacheTimeoutInMins></Profile>");

            Assert.Equal("0", Run()["REBOOT_REQUIRED_V2"]);
        }

        [Fact]
        public void Cymevia008DetectionError_IsWarningNotEngineError()
        {
            PatchManagement(true);
            Errors("\"[CYMEVIA008] Catalogue is old\", \"[CYMEVIA003] Engine failed\"");

            var cooked = Run();

            Assert.Equal("Warnings: [CYMEVIA008] Catalogue is old", cooked["WINDOWS_UPDATE_CLIENT_STATUS_V2"]);
            Assert.Equal("0", cooked["WINDOWS_UPDATE_CLIENT_THRESHOLD_STATUS_V2"]);
            Assert.Equal("[CYMEVIA003] Engine failed", cooked["CYMEVIA_STATUS"]);
        }

        [Fact]
        public void PersistingSearchError_IsSuppressedOnlyInsideTheWindowOfItsFirstSave()
        {
            PatchManagement(false);
            Updates("<SearchError>0x8024402C</SearchError>");

            Assert.Null(Run());
            Assert.Null(Run());

            Errors("\"[WUA001] Windows Update search failed: 0x8024402C\"");
            var cooked = Run();

            Assert.Contains("[WUA001]", cooked["WINDOWS_UPDATE_CLIENT_STATUS_V2"]);
            Assert.Contains("2020-01-01", File.ReadAllText(Path.Combine(Config, "PatchDetectionError.json")));
        }

        [Fact]
        public void BadTaskParameter_GetsMisconfiguredAnswer()
        {
            PatchManagement(true);

            var cooked = Run("Days_Before_Missing_High", "seven");

            Assert.StartsWith("102 ", cooked["ErrorMessage"]);
        }

        [Fact]
        public void WindowsUpdateServiceDisabled_GivesMinimumErrorAnswer()
        {
            PatchManagement(false);
            Service("Disabled", "Stopped");

            var cooked = Run();

            Assert.Equal("Automatic Update service is not running.", cooked["WINDOWS_UPDATE_CLIENT_STATUS_V2"]);
            Assert.Equal("-1", cooked["WINDOWS_UPDATE_CLIENT_THRESHOLD_STATUS_V2"]);
            Assert.False(cooked.ContainsKey("PATCH_WITHERROR_COUNT_V2"));
        }
    }
}
