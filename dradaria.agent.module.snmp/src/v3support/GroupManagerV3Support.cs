using System;

namespace dradaria.agent.module.snmp.v3support
{
    /// <summary>A GroupManager that reads its variables and the device uptime through SnmpClientV3Support.</summary>
    public class GroupManagerV3Support : GroupManager
    {
        /// <summary>
        /// One run's readings: the uptime, the row index (looked up again when it is gone) and
        /// every variable, whose previous reading is kept for deltas.
        /// </summary>
        public void update(SnmpClientV3Support client)
        {
            setSystemUptime(client.getSystemUptime());
            if (!string.IsNullOrEmpty(indexOid))
            {
                targetIndex = client.updateTargetIndex(indexOid, targetIndex, indexValue);
                if (targetIndex == null)
                    throw new dradaria.agent.framework.exception.InvalidParameterException(CustomSnmpError.INVALID_PARAM + "no row of " + indexOid + " holds " + indexValue);
            }
            client.updateVariables(snmpVarList, oidToKeyHash, string.IsNullOrEmpty(targetIndex) ? null : targetIndex);
        }
    }
}
