using System;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// SNMP settings of an asset discovery target. SNMPVersion is "1", "2" or "3"; timeouts are in
    /// milliseconds, retries count the tries after the first; v3 holds the SNMPv3 user.
    /// </summary>
    public class SnmpProperties
    {
        public bool validProperties;
        public string SNMPVersion;
        public int SNMPPort = 161;
        public string SNMPCommunity;
        public int SNMPTimeout = 5000;
        public int SNMPRetry = 1;
        public SnmpV3Properties v3 = new SnmpV3Properties();

        /// <summary>SNMPv3 user: auth "NONE", "MD5" or "SHA1"; privacy "NONE", "DES" or "AES 128".</summary>
        public class SnmpV3Properties
        {
            public string snmpContextName;
            public string snmpV3UserName;
            public string snmpV3AuthPassword;
            public string snmpV3AuthType = "NONE";
            public string snmpV3EncryptionPassword;
            public string snmpV3EncryptionType = "NONE";
            public ushort snmpV3Port = 161;
            public ushort snmpV3Retry = 1;
            public ushort snmpV3Timeout = 5000;
        }
    }
}
