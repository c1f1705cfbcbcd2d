using System;
using System.Collections;

namespace dradaria.agent.module.snmp.v3support
{
    /// <summary>The SNMP queries that SnmpClientV3Support forwards to the client of the configured version.</summary>
    public interface ISnmpClient
    {
        string lookupTargetValue(string oidString, string targetValue);
        string updateTargetIndex(string rootOid, string targetIdx, string targetValue);
        void updateVariables(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex);
        void getIndex(string rootOid, out ArrayList strALIndex);
        void getBulk(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex);
        string snmpGet(string oidStr, bool bTreatAsNormalString);
        string snmpGet(string oidStr);
        uint getSystemUptime();
    }

    public static class SnmpClientExtensions
    {
        /// <summary>One GET per variable: SnmpV3Client.get, which the v1/v2 client names GetVariableValues.</summary>
        public static void get(this ISnmpClient client, SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
        {
            SnmpV3Client v3 = client as SnmpV3Client;
            if (v3 != null)
                v3.get(snmpVarList, oidToKeyHash, targetIndex);
            else
                ((SNMPV2V1SwClient)client).GetVariableValues(snmpVarList, oidToKeyHash, targetIndex);
        }
    }

    /// <summary>The v1/v2 client that SetClient picks: the same client as SNMPV2V1SwClient.</summary>
    public class SnmpV2V1Client : SNMPV2V1SwClient
    {
        public SnmpV2V1Client(SnmpConfigV3Support config) : base(config)
        {
        }
    }
}
