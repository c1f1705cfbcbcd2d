using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.module.asset;
using dradaria.agent.probe;

namespace AgentHost
{
    /// <summary>
    /// The agent's discovery job for one target: builds the asset scanner (dradaria.agent.module.asset) from the task's
    /// parameters (Keys.* SNMP settings, WmiUserName, WmiPassword, MibOids "oid:index;oid:"),
    /// prints the prechecks, scans and prints the rows and the completion event.
    /// </summary>
    public static class Discovery
    {
        public static int Run(Hashtable p)
        {
            Func<string, string, string> get = (key, fallback) => p[key] as string ?? fallback;
            SnmpProperties snmp = new SnmpProperties
            {
                validProperties = p.ContainsKey(Keys.SNMP_VERSION),
                SNMPVersion = get(Keys.SNMP_VERSION, null),
                SNMPPort = int.Parse(get(Keys.PORT, "161")),
                SNMPCommunity = get(Keys.SNMP_COMMUNITY, null),
                SNMPTimeout = int.Parse(get(Keys.SNMP_TIMEOUT, "5000")),
                SNMPRetry = int.Parse(get(Keys.SNMP_RETRY, "1")),
            };
            snmp.v3.snmpV3UserName = get(Keys.SNMP_USER, null);
            snmp.v3.snmpContextName = get(Keys.SNMP_CONTEXTNAME, null);
            snmp.v3.snmpV3AuthType = get(Keys.SNMP_AUTHTYPE, "NONE");
            snmp.v3.snmpV3AuthPassword = get(Keys.SNMP_AUTHPASSWORD, null);
            snmp.v3.snmpV3EncryptionType = get(Keys.SNMP_ENCRYPTIONTYPE, "NONE");
            snmp.v3.snmpV3EncryptionPassword = get(Keys.SNMP_ENCRYPTIONPASSWORD, null);
            snmp.v3.snmpV3Port = ushort.Parse(get(Keys.SNMP_V3PORT, "161"));
            snmp.v3.snmpV3Timeout = ushort.Parse(get(Keys.SNMP_V3TIMEOUT, "5000"));
            snmp.v3.snmpV3Retry = ushort.Parse(get(Keys.SNMP_V3RETRY, "1"));
            ArrayList mibs = new ArrayList();
            foreach (string mib in get("MibOids", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                mibs.Add(new WelreRa.NAMIBSetting(mib.Split(':')[0], mib.Contains(":") ? mib.Split(':')[1] : ""));

            IPAddress target = IPAddress.Parse(get(Keys.TARGET_URI, "127.0.0.1"));
            NAAssetScanner scanner = new NAAssetScanner(target, get("WmiUserName", null), get("WmiPassword", null), snmp, mibs);
            Console.WriteLine("Prechecks of {0}: WMI {1}, registry {2}, NetBIOS {3}, SNMP {4}, ADMIN$ {5}, SSH {6}", target,
                scanner.WMIPrecheck(), scanner.RegQueryPrecheck(), scanner.NetBiosPrecheck(), scanner.SNMPPrecheck(),
                scanner.AdminSharePrecheck(), scanner.SSHPrecheck());
            string status = null;
            scanner.NAAssetScannerComplete += (s, e) => status = e.Status;
            scanner.Scan();
            foreach (KeyValuePair<WelreRa.SNMPQueries, ArrayList> rows in scanner.SnmpResults)
                foreach (Dictionary<string, string> row in rows.Value)
                    Console.WriteLine("{0}: {1}", rows.Key, string.Join(", ", row.Select(c => c.Key + "=" + c.Value)));
            Console.WriteLine("Scan of {0} complete: {1}", target, status);
            return status == "Succeeded" ? 0 : 1;
        }
    }
}
