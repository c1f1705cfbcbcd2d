using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.module.asset;
using dradaria.agent.probe;
using Xunit;
using Xunit.Abstractions;

namespace Snmp.Tests
{
    public class ProbeTests
    {
        private readonly ITestOutputHelper _out;
        public ProbeTests(ITestOutputHelper o) { _out = o; }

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

        [Fact]
        public void Dump()
        {
            var mibs = new ArrayList { new WelreRa.NAMIBSetting("1.3.6.1.2.1.1.4", "0"), new WelreRa.NAMIBSetting("1.3.6.1.2.1.2.2.1.2", "") };
            var probe = new WelreRa(IPAddress.Loopback, Properties("2"), mibs);
            Assert.True(probe.InitialTest());
            var rows = new Dictionary<WelreRa.SNMPQueries, ArrayList>();
            var w = System.Diagnostics.Stopwatch.StartNew();
            _out.WriteLine("asset " + probe.ScanAsset(ref rows) + " " + w.Elapsed);
            _out.WriteLine("imr " + probe.ScanIMR(ref rows) + " " + w.Elapsed);
            foreach (var kv in rows)
                foreach (object r in kv.Value)
                    _out.WriteLine(kv.Key + ": " + (r is Dictionary<string, string> d ? string.Join(", ", d.Select(x => x.Key + "=" + x.Value)) : r.ToString()));
        }
    }
}
