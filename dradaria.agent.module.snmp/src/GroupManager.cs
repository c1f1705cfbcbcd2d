using System;
using System.Collections;
using dradaria.agent.framework;

namespace dradaria.agent.module.snmp
{
    /// <summary>
    /// The SNMP variables of one monitoring task, by name, with the device's uptime of the last
    /// two runs: an uptime that went back tells a reboot from a counter wrap.
    /// Task parameters "Variable.&lt;name&gt;" give a variable's OID; "IndexOid" with "IndexValue"
    /// (and the last found "Index") pick the table row that all variables are read from.
    /// </summary>
    public class GroupManager
    {
        protected static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(GroupManager)), null, null);

        public const string VARIABLE = "Variable.";
        public const string INDEX_OID = "IndexOid";
        public const string INDEX_VALUE = "IndexValue";
        public const string INDEX = "Index";

        protected SortedList snmpVarList = new SortedList();
        protected Hashtable oidToKeyHash = new Hashtable();
        protected string indexOid;
        protected string indexValue;
        protected string targetIndex;
        protected uint? currentUptime;
        protected uint? previousUptime;

        public bool IsDeviceResetDetected { get; private set; }

        /// <summary>Takes a task parameter that belongs to the group; false for any other key.</summary>
        public bool add(string key, string value)
        {
            if (key.StartsWith(VARIABLE))
            {
                string name = key.Substring(VARIABLE.Length);
                SnmpVariable old = (SnmpVariable)snmpVarList[name];
                if (old == null || old.getOid() != value)
                {
                    if (old != null)
                        oidToKeyHash.Remove(old.getOid());
                    snmpVarList[name] = new SnmpVariable(name, value);
                    oidToKeyHash[value] = name;
                }
            }
            else if (key == INDEX_OID)
                indexOid = value;
            else if (key == INDEX_VALUE)
                indexValue = value;
            else if (key == INDEX)
                targetIndex = string.IsNullOrEmpty(targetIndex) ? value : targetIndex;
            else
                return false;
            return true;
        }

        /// <summary>Records this run's device uptime (hundredths of a second).</summary>
        public void setSystemUptime(uint uptime)
        {
            previousUptime = currentUptime;
            currentUptime = uptime;
        }

        /// <summary>Sets IsDeviceResetDetected when the uptime is lower than on the run before.</summary>
        public void hasRebooted()
        {
            IsDeviceResetDetected = previousUptime.HasValue && currentUptime < previousUptime;
            if (IsDeviceResetDetected && Logger.IsInfoEnabled)
                Logger.InfoFormat("Device uptime went back from {0} to {1}: rebooted", previousUptime, currentUptime);
        }

        /// <summary>Throws InvalidParameterException for a name that no "Variable." parameter gave.</summary>
        public SnmpVariable getSnmpVariable(string name)
        {
            SnmpVariable v = (SnmpVariable)snmpVarList[name];
            if (v == null)
                throw new dradaria.agent.framework.exception.InvalidParameterException(CustomSnmpError.INVALID_PARAM + "unknown SNMP variable " + name);
            return v;
        }
    }

    /// <summary>Prefixes of the module's error messages ("&lt;code&gt; &lt;text&gt;").</summary>
    public static class CustomSnmpError
    {
        public const string INVALID_PARAM = "101 ";
    }
}
