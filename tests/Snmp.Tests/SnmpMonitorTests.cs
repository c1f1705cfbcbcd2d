using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.snmp;
using dradaria.agent.module.snmp.v3support;
using Xunit;

namespace Snmp.Tests
{
    /// <summary>The SNMP monitoring task of the snmp module, run as the agent runs it, against snmpd.</summary>
    public class SnmpMonitorTests
    {
        private static T_Data Run(SnmpMonitor task, int taskId, Hashtable parameters)
        {
            DTOResponse response = task.Execute(TaskRequest(taskId, parameters));
            return response.Data.Single();
        }

        private static DTORequest TaskRequest(int taskId, Hashtable parameters)
        {
            return new DTORequest(taskId, parameters, null);
        }

        private static Hashtable Params(int port, params string[] keyValues)
        {
            var h = new Hashtable { { Keys.TARGET_URI, "127.0.0.1" }, { Keys.SNMP_VERSION, "2" }, { Keys.PORT, port.ToString() },
                { Keys.SNMP_COMMUNITY, "public" }, { Keys.SNMP_TIMEOUT, "1000" }, { Keys.SNMP_RETRY, "0" } };
            for (int i = 0; i < keyValues.Length; i += 2) h[keyValues[i]] = keyValues[i + 1];
            return h;
        }

        private static string Cooked(T_Data data, string name)
        {
            Assert.Null(data.ErrorMessage);
            return data.Cooked.Single(c => c.ScanDetail == name).CookedData;
        }

        [Fact]
        public void Task_CooksScalarRecipeAndRegex()
        {
            T_Data data = Run(new SnmpMonitor(), 1, Params(161,
                "Variable.uptime", "1.3.6.1.2.1.1.3.0", "Variable.descr", "1.3.6.1.2.1.1.1.0",
                "Scandetail.1.ScandetailName", "UPTIME_S", "Scandetail.1.Recipe", "$uptime / 100", "Scandetail.1.Type", "UINT32",
                "Scandetail.2.ScandetailName", "OS", "Scandetail.2.Recipe", "$descr", "Scandetail.2.Type", "STRING", "Scandetail.2.Regex.1", @"^(\w+) "));
            Assert.Equal(1, data.TaskID);
            Assert.True(ulong.Parse(Cooked(data, "UPTIME_S")) < 10 * 24 * 3600);
            Assert.Equal("Linux", Cooked(data, "OS"));
        }

        [Fact]
        public void Task_CounterDeltaNeedsTwoRuns_AndMapsAStatus()
        {
            var task = new SnmpMonitor();
            Hashtable p = Params(161, "IndexOid", "1.3.6.1.2.1.2.2.1.2", "IndexValue", "lo",
                "Variable.ifInOctets", "1.3.6.1.2.1.2.2.1.10", "Variable.status", "1.3.6.1.2.1.2.2.1.8",
                "Scandetail.1.ScandetailName", "IN", "Scandetail.1.Recipe", "^ifInOctets", "Scandetail.1.Type", "COUNTER32",
                "Scandetail.2.ScandetailName", "STATUS", "Scandetail.2.Recipe", "$status",
                "Scandetail.2.Map.1", "1", "Scandetail.2.MapValue.1", "up", "Scandetail.2.Map.2", "2-7", "Scandetail.2.MapValue.2", "down");

            T_Data first = Run(task, 2, p);
            Assert.StartsWith("202 ", first.ErrorMessage);
            Assert.Null(first.Cooked);

            T_Data second = Run(task, 2, p);
            Assert.True(ulong.Parse(Cooked(second, "IN")) < 1UL << 32);
            Assert.Equal("up", Cooked(second, "STATUS"));
        }

        [Fact]
        public void Task_PercentOfPhysicalMemoryUsed()
        {
            T_Data data = Run(new SnmpMonitor(), 3, Params(161, "IndexOid", "1.3.6.1.2.1.25.2.3.1.3", "IndexValue", "Physical memory",
                "Variable.used", "1.3.6.1.2.1.25.2.3.1.6", "Variable.size", "1.3.6.1.2.1.25.2.3.1.5",
                "Scandetail.1.ScandetailName", "RAM_USED", "Scandetail.1.Recipe", "( $used * 100 ) / $size", "Scandetail.1.Type", "PERCENT"));
            int percent = int.Parse(Cooked(data, "RAM_USED"));
            Assert.InRange(percent, 0, 100);
        }

        [Fact]
        public void Recipe_ReplacesVariablesWhoseNamesShareAStartAsWholeTokens()
        {
            Hashtable p = Params(161, "Variable.n", "1.3.6.1.2.1.2.1.0", "Variable.nTotal", "1.3.6.1.2.1.25.2.2.0",
                "Scandetail.1.ScandetailName", "SUM", "Scandetail.1.Recipe", "$n + $nTotal", "Scandetail.1.Type", "UINT64",
                "Scandetail.2.ScandetailName", "N", "Scandetail.2.Recipe", "$n", "Scandetail.2.Type", "UINT64",
                "Scandetail.3.ScandetailName", "NTOTAL", "Scandetail.3.Recipe", "$nTotal", "Scandetail.3.Type", "UINT64");
            T_Data v3 = Run(new SnmpMonitor(), 9, p);
            Assert.Equal(ulong.Parse(Cooked(v3, "N")) + ulong.Parse(Cooked(v3, "NTOTAL")), ulong.Parse(Cooked(v3, "SUM")));

            // The older, non-V3 ScanDetailManager over the same readings.
            var group = new GroupManagerV3Support();
            var details = new dradaria.agent.module.snmp.parser.ScanDetailManager();
            foreach (DictionaryEntry e in p)
                if (((string)e.Key).StartsWith("Scandetail")) details.add((string)e.Key, (string)e.Value); else group.add((string)e.Key, (string)e.Value);
            group.update(new SnmpClientV3Support(SnmpClientTests.Config("2")));
            Assert.Equal(Cooked(v3, "SUM"), Cooked(details.processRecipe(group, "9").Data.Single(), "SUM"));
        }

        [Fact]
        public void Task_BadParameters_GiveTheModulesErrorCode()
        {
            var task = new SnmpMonitor();
            Assert.StartsWith("101 ", Run(task, 4, Params(161, "Scandetail.1.ScandetailName", "X", "Scandetail.1.Recipe", "$missing")).ErrorMessage);
            Assert.StartsWith("101 ", Run(task, 5, Params(161, Keys.SNMP_RETRY, "many")).ErrorMessage);
            Hashtable deltaOfText = Params(161, "Variable.descr", "1.3.6.1.2.1.1.1.0", "Scandetail.1.ScandetailName", "X", "Scandetail.1.Recipe", "^descr");
            Assert.StartsWith("202 ", Run(task, 6, deltaOfText).ErrorMessage);
            Assert.StartsWith("102 ", Run(task, 6, deltaOfText).ErrorMessage);
        }

        [Fact]
        public void Task_SeesARebootWhenUptimeGoesBack()
        {
            const int port = 18561;
            string dir = Path.Combine(Path.GetTempPath(), "snmp-tests-reboot");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "snmpd.conf"), "agentaddress udp:127.0.0.1:" + port + "\nrocommunity public 127.0.0.1\n");
            var task = new SnmpMonitor();
            Hashtable p = Params(port, "Variable.uptime", "1.3.6.1.2.1.1.3.0",
                "Scandetail.1.ScandetailName", "UP", "Scandetail.1.Recipe", "^uptime", "Scandetail.1.Type", "TIMETICKS");
            Process agent = StartAgent(dir);
            try
            {
                Thread.Sleep(2500);
                Assert.StartsWith("202 ", Run(task, 7, p).ErrorMessage);
                Assert.Null(Run(task, 7, p).ErrorMessage);
                StopAgent(agent);
                agent = StartAgent(dir);
                Assert.StartsWith("203 ", Run(task, 7, p).ErrorMessage);
            }
            finally
            {
                StopAgent(agent);
            }
        }

        [Fact]
        public void Task_DeltaOfANegativeInteger()
        {
            const int port = 18562;
            const string oid = "1.3.6.1.4.1.8072.9999.1.0";
            string dir = Path.Combine(Path.GetTempPath(), "snmp-tests-negative");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "snmpd.conf"), "agentaddress udp:127.0.0.1:" + port + "\nrocommunity public 127.0.0.1\n"
                + "override " + oid + " integer -5\n");
            Hashtable p = Params(port, "Variable.t", oid, "Scandetail.1.ScandetailName", "T", "Scandetail.1.Recipe", "^t", "Scandetail.1.Type", "INT");
            var task = new SnmpMonitor();
            Process agent = StartAgent(dir, port);
            try
            {
                Assert.StartsWith("202 ", Run(task, 8, p).ErrorMessage);
                Assert.Equal("0", Cooked(Run(task, 8, p), "T"));

                // The older, non-V3 ScanDetailManager over two readings.
                var group = new GroupManagerV3Support();
                var details = new dradaria.agent.module.snmp.parser.ScanDetailManager();
                foreach (DictionaryEntry e in p)
                    if (((string)e.Key).StartsWith("Scandetail")) details.add((string)e.Key, (string)e.Value); else group.add((string)e.Key, (string)e.Value);
                group.update(new SnmpClientV3Support(SnmpClientTests.Config("2", port: port)));
                group.update(new SnmpClientV3Support(SnmpClientTests.Config("2", port: port)));
                Assert.Equal("0", Cooked(details.processRecipe(group, "8").Data.Single(), "T"));
            }
            finally
            {
                StopAgent(agent);
            }
        }

        internal static Process StartAgent(string dir, int port = 18561)
        {
            var info = new ProcessStartInfo("/usr/sbin/snmpd", "-f -Lf /dev/null -C -c " + Path.Combine(dir, "snmpd.conf"))
            {
                UseShellExecute = false
            };
            info.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = Path.Combine(dir, "persist");
            Process agent = Process.Start(info);
            var client = new dradaria.agent.module.snmp.v3support.SnmpClientV3Support(SnmpClientTests.Config("2", port: port));
            for (int i = 0; i < 50; i++)
            {
                try { client.getSystemUptime(); return agent; }
                catch (Exception) { Thread.Sleep(100); }
            }
            return agent;
        }

        internal static void StopAgent(Process agent)
        {
            if (!agent.HasExited) { agent.Kill(); agent.WaitForExit(5000); }
        }
    }
}
