using System;
using System.IO;
using System.Linq;
using System.Management;
using TelriLin.Common.Utility;
using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using Xunit;

namespace TelriLin.Tests
{
    /// <summary>
    /// TelriLin.Common's WMI and DISM utilities on the stand-ins of stubs/ (copied beside the tests).
    /// </summary>
    public class WindowsStandInTests
    {
        private readonly IMspLog _log = new MspLog("WindowsStandInTests");

        [Fact]
        public void WQLCommand_ReturnsTheMatchingInstances()
        {
            var command = new WQLCommand(_log, new WMIConnection(_log));

            using (var all = command.ExecuteWQL("SELECT * FROM Win32_Service"))
                Assert.Equal(4, all.Count);
            using (var one = command.ExecuteWQL(@"Select Name, StartMode from Win32_service where Name = 'wuauserv'"))
            {
                var service = Assert.Single(one.Cast<ManagementObject>());
                Assert.Equal("Manual", service["StartMode"]);
            }
            using (var running = command.ExecuteWQL("SELECT Name FROM Win32_Service WHERE State = 'Running' AND StartMode <> 'Manual'"))
                Assert.Equal(new[] { "EventLog", "Spooler" }, running.Cast<ManagementBaseObject>().Select(s => (string)s["Name"]));

            Assert.Throws<InvalidParameterException>(() => command.ExecuteWQL("SELECT * FROM Win32_Nothing"));
            Assert.Throws<InvalidParameterException>(() => command.ExecuteWQL("SELECT * FROM Win32_Service WHERE Colour = 'red'"));
        }

        [Fact]
        public void WMIConnection_RetriesALocalConnectionWithoutCredentials()
        {
            var connection = new WMIConnection("localhost", @"root\cimv2", "admin", "secret");
            connection.Connect();
            Assert.True(connection.IsConnected());
            Assert.Null(connection.UserName);

            Assert.Throws<InvalidParameterException>(() => new WMIConnection("localhost", @"root\nothing").Connect());
        }

        [Fact]
        public void DismUtility_ReadsPackagesAndTheirInfo()
        {
            // Off Windows DismUtility runs Sysnative/dism.exe from the working folder.
            var workingFolder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                ReadPackagesAndTheirInfo();
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
            }
        }

        private void ReadPackagesAndTheirInfo()
        {
            var dism = new DismUtility(_log);
            var packages = dism.GetPackages();

            Assert.Equal(4, packages.Count);
            var update = packages[0];
            Assert.Equal("Package_for_KB5031988~31bf3856ad364e35~amd64~~19041.3562.1.2", update.PackageIdentity);
            Assert.Equal("Security Update", update.ReleaseType);
            Assert.Equal(new DateTime(2023, 10, 11, 2, 12, 0, DateTimeKind.Local).ToUniversalTime(), update.InstallTimeUtc);
            Assert.Equal(DateTimeKind.Utc, update.InstallTimeUtc.Value.Kind);
            Assert.Equal("Install Pending", packages[3].State);
            Assert.Null(packages[2].InstallTimeUtc);

            dism.FillPackageInfo(update);
            Assert.Equal("Fix for KB5031988", update.Description);
            Assert.Equal(update.PackageIdentity + ".mum", update.InstallPackageName);

            Assert.Throws<ArgumentException>(() => dism.FillPackageInfo(new DismPackage { PackageIdentity = "a /Remove-Package" }));
            Assert.Throws<ArgumentNullException>(() => dism.FillPackageInfo(new DismPackage()));
        }
    }
}
