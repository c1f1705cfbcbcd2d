using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Names the agent and its server agree on: task parameter keys and folder names.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// Folder beside the agent's bin folder that holds downloaded tools (plink.exe).
        /// </summary>
        public const string AgentCacheDirectory = "AgentCache";

        // SNMP task parameters (compared ignoring case).
        public const string TARGET_URI = "TargetUri";
        public const string PORT = "Port";
        public const string SNMP_VERSION = "SnmpVersion";
        public const string SNMP_COMMUNITY = "SnmpCommunity";
        public const string SNMP_TIMEOUT = "SnmpTimeout";
        public const string SNMP_RETRY = "SnmpRetry";
        public const string SNMP_USER = "SnmpV3UserName";
        public const string SNMP_CONTEXTNAME = "SnmpContextName";
        public const string SNMP_AUTHTYPE = "SnmpV3AuthType";
        public const string SNMP_AUTHPASSWORD = "SnmpV3AuthPassword";
        public const string SNMP_ENCRYPTIONTYPE = "SnmpV3EncryptionType";
        public const string SNMP_ENCRYPTIONPASSWORD = "SnmpV3EncryptionPassword";
        public const string SNMP_V3TIMEOUT = "SnmpV3Timeout";
        public const string SNMP_V3RETRY = "SnmpV3Retry";
        public const string SNMP_V3PORT = "SnmpV3Port";
    }

    /// <summary>
    /// Handles the agent's action messages; its name is the reactive management log category.
    /// </summary>
    public class AgentActionMessageHandler
    {
    }
}
