using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using dradaria.agent.framework;
using dradaria.agent.module.snmp;
using dradaria.agent.module.snmp.v3support;
using Xunit;

namespace Snmp.Tests
{
    /// <summary>
    /// The snmp module's SNMP client against the snmpd of stubs/snmpd (127.0.0.1 UDP 161, started by .ci/run
    /// or stubs/snmpd/start-snmpd.sh).
    /// </summary>
    public class SnmpClientTests
    {
        public const string IfDescr = "1.3.6.1.2.1.2.2.1.2";

        /// <summary>A configuration as the task hands it over, key by key.</summary>
        public static SnmpConfigV3Support Config(string version, string user = null, string community = "public", int port = 161)
        {
            var cfg = new SnmpConfigV3Support();
            cfg.add(Keys.TARGET_URI, "127.0.0.1");
            cfg.add(Keys.SNMP_VERSION, version);
            cfg.add(Keys.PORT, port.ToString());
            cfg.add(Keys.SNMP_COMMUNITY, community);
            cfg.add(Keys.SNMP_TIMEOUT, "1000");
            cfg.add(Keys.SNMP_RETRY, "0");
            if (user != null)
            {
                cfg.add(Keys.SNMP_USER, user);
                cfg.add(Keys.SNMP_AUTHTYPE, "SHA1");
                cfg.add(Keys.SNMP_AUTHPASSWORD, "authpass123");
                cfg.add(Keys.SNMP_ENCRYPTIONTYPE, "AES 128");
                cfg.add(Keys.SNMP_ENCRYPTIONPASSWORD, "privpass123");
                cfg.add(Keys.SNMP_V3PORT, port.ToString());
                cfg.add(Keys.SNMP_V3TIMEOUT, "1000");
                cfg.add(Keys.SNMP_V3RETRY, "0");
            }
            return cfg;
        }

        [Theory]
        [InlineData("2", null)]
        [InlineData("3", "authPrivUser")]
        public void Client_ReadsUptimeValuesTablesAndVariables(string version, string user)
        {
            var client = new SnmpClientV3Support(Config(version, user));

            Assert.True(client.getSystemUptime() > 0);
            Assert.StartsWith("Linux", client.snmpGet("1.3.6.1.2.1.1.1.0"));

            string loIndex = client.lookupTargetValue(IfDescr, "lo");
            Assert.NotNull(loIndex);
            ArrayList indexes;
            client.getIndex("." + IfDescr, out indexes);
            Assert.Contains(loIndex, indexes.Cast<string>());
            Assert.Equal("lo", client.snmpGet(IfDescr + "." + loIndex));
            Assert.Equal(loIndex, client.updateTargetIndex(IfDescr, "999", "lo"));

            var vars = new SortedList { { "inOctets", new SnmpVariable("inOctets", "1.3.6.1.2.1.2.2.1.10") }, { "descr", new SnmpVariable("descr", IfDescr) } };
            var oids = new Hashtable { { "1.3.6.1.2.1.2.2.1.10", "inOctets" }, { IfDescr, "descr" } };
            client.updateVariables(vars, oids, loIndex);
            client.get(vars, oids, loIndex);
            var inOctets = (SnmpVariable)vars["inOctets"];
            Assert.Equal("COUNTER32", inOctets.getType());
            Assert.True(ulong.Parse(inOctets.getCurrentValue()) >= ulong.Parse(inOctets.getPreviousValue()));
            Assert.Equal("lo", ((SnmpVariable)vars["descr"]).getCurrentValue());
            Assert.Equal("String", ((SnmpVariable)vars["descr"]).getType());
        }

        [Theory]
        [InlineData("2", null, "wrong-community")]
        [InlineData("3", "nobody", "public")]
        public void Client_WithWrongCredentials_FailsWithinTheTimeout(string version, string user, string community)
        {
            var client = new SnmpClientV3Support(Config(version, user, community));
            var watch = Stopwatch.StartNew();
            Assert.ThrowsAny<Exception>(() => client.getSystemUptime());
            Assert.ThrowsAny<Exception>(() => client.snmpGet("1.3.6.1.2.1.1.1.0"));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void Client_MissingObject_IsAnInvalidParameter()
        {
            var client = new SnmpClientV3Support(Config("2"));
            var vars = new SortedList { { "x", new SnmpVariable("x", "1.3.6.1.2.1.1.99") } };
            var e = Assert.Throws<dradaria.agent.framework.exception.InvalidParameterException>(() => client.updateVariables(vars, new Hashtable { { "1.3.6.1.2.1.1.99", "x" } }, "0"));
            Assert.StartsWith(CustomSnmpError.INVALID_PARAM, e.Message);
        }

        [Fact]
        public void Client_V3_KeepsAColonFormattedPhysicalAddress()
        {
            const int port = 18563;
            string dir = Path.Combine(Path.GetTempPath(), "snmp-tests-mac");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "snmpd.conf"), "agentaddress udp:127.0.0.1:" + port + "\nrocommunity public 127.0.0.1\n"
                + "createUser authPrivUser SHA \"authpass123\" AES \"privpass123\"\nrouser authPrivUser priv\n"
                + "override 1.3.6.1.2.1.2.2.1.6.77 octet_str \"00:1A:2B:3C:4D:5E\"\n");
            Process agent = SnmpMonitorTests.StartAgent(dir, port);
            try
            {
                var client = new SnmpClientV3Support(Config("3", "authPrivUser", port: port));
                Assert.Equal("00:1A:2B:3C:4D:5E", client.snmpGet("1.3.6.1.2.1.2.2.1.6.77"));
            }
            finally
            {
                SnmpMonitorTests.StopAgent(agent);
            }
        }

        [Fact]
        public void Config_V3WithoutPortOrTarget_IsReported()
        {
            var cfg = new SnmpConfigV3Support();
            cfg.add(Keys.SNMP_VERSION, "3");
            Assert.NotNull(cfg.getValidationError());
            cfg.add(Keys.TARGET_URI, "127.0.0.1");
            Assert.NotNull(cfg.getValidationError());
            cfg.add(Keys.SNMP_V3PORT, "161");
            Assert.Null(cfg.getValidationError());
            Assert.Null(Config("2").getValidationError());
        }
    }
}
