using System;

namespace dradaria.agent.module.snmp.v3support
{
    /// <summary>Settings of an SNMP v1/v2c target. Timeout in milliseconds; tries after the first one.</summary>
    public class SNMPV1V2Config
    {
        public string TargetUri { get; set; }
        public string TargetUriOriginal { get; set; }
        public string SnmpVersion { get; set; } = "2";
        public string ReadCommunityString { get; set; }
        public string WriteCommunityString { get; set; }
        public bool IsDiscovery { get; set; }
        public int Port { get; set; } = 161;
        public int DefaultTimeout { get; set; } = 5000;
        public int DefaultTries { get; set; } = 1;
    }

    /// <summary>
    /// Settings of an SNMPv3 target. The port has no default (getValidationError reports it);
    /// auth types "NONE", "MD5", "SHA1"; privacy types "NONE", "DES", "DES 56", "AES 128".
    /// </summary>
    public class SNMPV3Config
    {
        public string TargetUri { get; set; }
        public string TargetUriOriginal { get; set; }
        public string SnmpVersion { get; set; }
        public string SnmpContextName { get; set; }
        public string SnmpV3UserName { get; set; }
        public string SnmpV3AuthPassword { get; set; }
        public string SnmpV3AuthTypeStr { get; set; } = "NONE";
        public string SnmpV3EncryptionPassword { get; set; }
        public string SnmpV3EncryptionTypeStr { get; set; } = "NONE";
        public bool IsDiscovery { get; set; }
        public ushort SnmpV3Port { get; set; }
        public ushort SnmpV3Retry { get; set; } = 1;
        public ushort SnmpV3Timeout { get; set; } = 5000;
    }
}
