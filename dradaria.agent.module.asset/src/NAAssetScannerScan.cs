using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.probe;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Asset scan of one target of the agent's discovery job: the prechecks tell which scan
    /// engines reach the target, the SNMP engine reads its assets through WelreRa, and the
    /// completion event hands over the target with the scan's status (Succeeded, Failed, or
    /// Untried when no engine reached it).
    /// </summary>
    public partial class NAAssetScanner
    {
        private IPAddress m_ipaddr;
        private string m_wmiUserName;
        private string m_wmiPassword;
        private SnmpProperties snmpCfg;
        private ArrayList m_miboids;

        public event NAAssetScannerCompleteHandler NAAssetScannerComplete;

        /// <param name="miboids">custom MIB rows to read, as WelreRa.NAMIBSetting; may be null</param>
        public NAAssetScanner(IPAddress ipaddr, string wmiUserName, string wmiPassword, SnmpProperties snmpProperties, ArrayList miboids)
        {
            m_ipaddr = ipaddr;
            m_wmiUserName = wmiUserName;
            m_wmiPassword = wmiPassword;
            snmpCfg = snmpProperties;
            m_miboids = miboids;
        }

        /// <summary>Rows of the last SNMP scan, by query; empty when SNMP did not answer.</summary>
        public Dictionary<WelreRa.SNMPQueries, ArrayList> SnmpResults { get; private set; } = new Dictionary<WelreRa.SNMPQueries, ArrayList>();

        public void Scan()
        {
            NAScanEngineStatus status = NAScanEngineStatus.Untried;
            try
            {
                if (snmpCfg != null && snmpCfg.validProperties && SNMPPrecheck())
                {
                    WelreRa snmpProbe = new WelreRa(m_ipaddr, snmpCfg, m_miboids);
                    Dictionary<WelreRa.SNMPQueries, ArrayList> results = new Dictionary<WelreRa.SNMPQueries, ArrayList>();
                    bool asset = snmpProbe.ScanAsset(ref results);
                    bool imr = snmpProbe.ScanIMR(ref results);
                    SnmpResults = results;
                    status = asset && imr ? NAScanEngineStatus.Succeeded : NAScanEngineStatus.Failed;
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) { logger.ErrorFormat("Scan of {0} failed: {1}", m_ipaddr, e); }
                status = NAScanEngineStatus.Failed;
            }
            if (logger.IsInfoEnabled) { logger.InfoFormat("Scan of {0}: {1}", m_ipaddr, status); }

            NAAssetScannerCompleteHandler handler = NAAssetScannerComplete;
            if (handler != null)
            {
                handler(this, new NAAssetScannerCompleteEventArgs(m_ipaddr, status.ToString()));
            }
        }

        /// <summary>
        /// The host name of ip from DNS; when there is none, ip's own text with resolvedIPv4 set
        /// (the address stands for itself).
        /// </summary>
        private string ResolveIP(IPAddress ip, ref bool resolvedIPv4)
        {
            try
            {
                string hostName = Dns.GetHostEntry(ip).HostName;
                resolvedIPv4 = hostName == ip.ToString();
                return hostName;
            }
            catch (SocketException)
            {
                resolvedIPv4 = true;
                return ip.ToString();
            }
        }
    }
}
