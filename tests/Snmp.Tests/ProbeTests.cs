using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.module.asset;
using dradaria.agent.probe;
using Xunit;

namespace Snmp.Tests
{
    /// <summary>
    /// The probe's SNMP device scans and the asset scanner against the snmpd of stubs/snmpd and the
    /// sshd on 127.0.0.1:22 that .ci/run starts.
    /// </summary>
    public class ProbeTests
    {
        private const int Silent = 18598;

        public static SnmpProperties Properties(string version, int port = 161)
        {
            var p = new SnmpProperties { validProperties = true, SNMPVersion = version, SNMPPort = port, SNMPCommunity = "public", SNMPTimeout = 1000, SNMPRetry = 0 };
            p.v3.snmpV3UserName = "authPrivUser";
            p.v3.snmpV3AuthType = "SHA1";
            p.v3.snmpV3AuthPassword = "authpass123";
            p.v3.snmpV3EncryptionType = "AES 128";
            p.v3.snmpV3EncryptionPassword = "privpass123";
            p.v3.snmpV3Port = (ushort)port;
            p.v3.snmpV3Timeout = 1000;
            p.v3.snmpV3Retry = 0;
            return p;
        }

        private static IEnumerable<Dictionary<string, string>> Rows(Dictionary<WelreRa.SNMPQueries, ArrayList> results, WelreRa.SNMPQueries query)
        {
            Assert.True(results.ContainsKey(query), query + " rows missing");
            return results[query].Cast<Dictionary<string, string>>();
        }

        [Fact]
        public void InitialTest_TrueOnlyWhereAnAgentAnswers()
        {
            Assert.True(new WelreRa(IPAddress.Loopback, Properties("2"), null).InitialTest());
            Assert.False(new WelreRa(IPAddress.Loopback, Properties("2", Silent), null).InitialTest());
            Assert.False(new WelreRa(IPAddress.Loopback, Properties("3", Silent), null).InitialTest());
        }

        [Theory]
        [InlineData("2")]
        [InlineData("3")]
        public void ScanAssetAndImr_GiveTheDevicesRows(string version)
        {
            var mibs = new ArrayList { new WelreRa.NAMIBSetting("1.3.6.1.2.1.1.4", "0") };
            var probe = new WelreRa(IPAddress.Loopback, Properties(version), mibs);
            var results = new Dictionary<WelreRa.SNMPQueries, ArrayList>();

            Assert.True(probe.ScanAsset(ref results));
            Assert.True(probe.ScanIMR(ref results));

            Assert.Contains(Rows(results, WelreRa.SNMPQueries.MAC), r => Regex.IsMatch(r["PhyAddr"], "^([0-9A-F]{2}:){5}[0-9A-F]{2}$"));
            Assert.StartsWith("Linux", Rows(results, WelreRa.SNMPQueries.OS).Single()["Caption"]);
            Assert.True(long.Parse(Rows(results, WelreRa.SNMPQueries.RAM).Single()[WelreRa.RamUnit]) > 0);
            Assert.Contains(Rows(results, WelreRa.SNMPQueries.INT), r => r["Descr"] == "lo");
            Assert.Contains(Rows(results, WelreRa.SNMPQueries.INT64), r => r["Descr64"] == "lo" && r["ifSpeed64"] == "10");
            Assert.Contains(Rows(results, WelreRa.SNMPQueries.MIB), r => r["Value"] == "admin@localhost");
            Assert.Equal(version, Rows(results, WelreRa.SNMPQueries.SNMPSUCCESS).Single()["version"]);
        }

        [Fact]
        public void Prechecks_FindSnmpAndSsh_NotTheWindowsEngines()
        {
            var scanner = new NAAssetScanner(IPAddress.Loopback, "user", "password", Properties("2"), null);
            Assert.True(scanner.SNMPPrecheck());
            Assert.True(scanner.SSHPrecheck());
            Assert.False(scanner.WMIPrecheck());
            Assert.False(scanner.RegQueryPrecheck());
            Assert.False(scanner.NetBiosPrecheck());
            Assert.False(scanner.AdminSharePrecheck());
        }

        [Fact]
        public void Scan_RaisesItsCompletionEvent()
        {
            var scanner = new NAAssetScanner(IPAddress.Loopback, null, null, Properties("2"), null);
            NAAssetScannerCompleteEventArgs done = null;
            scanner.NAAssetScannerComplete += (s, e) => done = e;
            scanner.Scan();
            Assert.Equal(IPAddress.Loopback, done.Ipaddress);
            Assert.Equal("Succeeded", done.Status);
            Assert.True(scanner.SnmpResults.ContainsKey(WelreRa.SNMPQueries.OS));

            var silent = new NAAssetScanner(IPAddress.Loopback, null, null, Properties("2", Silent), null);
            silent.NAAssetScannerComplete += (s, e) => done = e;
            silent.Scan();
            Assert.Equal("Untried", done.Status);
        }

        [Fact]
        public void ExeName_OfServiceImagePaths()
        {
            IAgentLog log = new AgentLog(log4net.LogManager.GetLogger(typeof(ProbeTests)));
            Assert.Equal("\"svc.exe\"", NAAssetScanner.GetExeName("\"C:\\Program Files\\Svc\\svc.exe\" -k run", log));
            Assert.Equal("\"svchost.exe\"", NAAssetScanner.GetExeName("C:\\Windows\\system32\\svchost.exe -k netsvcs", log));
            Assert.Equal("\"disk.sys\"", NAAssetScanner.GetExeName("C:\\drivers\\disk.sys", log));
            Assert.Equal("", NAAssetScanner.GetExeName("", log));
            Assert.Equal("\"svchost.exe\"", NAAssetScanner.GetExeName("svchost.exe -k netsvcs", log));
            Assert.Equal("\"dangling.exe\"", NAAssetScanner.GetExeName("\"C:\\Svc\\dangling.exe", log));
            Assert.Equal("\"svchost.exe\"", NAAssetScanner.ParsExe("svchost.exe -k netsvcs", log));
            Assert.Equal("\"run.bat\"", NAAssetScanner.ParsExe("run.bat now", log));
        }
    }
}
