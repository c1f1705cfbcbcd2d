using System;

namespace dradaria.agent.module.snmp
{
    /// <summary>
    /// One SNMP value of a monitoring task: its name, OID, agent type name ("COUNTER32",
    /// "COUNTER64", "TIMETICKS", "UINT", "INT", "String" or "NULL") and its last two readings.
    /// </summary>
    public class SnmpVariable
    {
        private string name;
        private string oid;
        private string type = "NULL";
        private string currentValue;
        private string previousValue;

        public SnmpVariable(string name, string oid)
        {
            this.name = name;
            this.oid = oid;
        }

        public string getName() { return name; }

        public string getOid() { return oid; }

        public string getType() { return type; }

        public void setType(string type) { this.type = type; }

        public string getCurrentValue() { return currentValue; }

        public void setCurrentValue(string value) { currentValue = value; }

        public string getPreviousValue() { return previousValue; }

        /// <summary>Keeps the current reading as the previous one, before a new reading is set.</summary>
        public void updatePreviousValue() { previousValue = currentValue; }

        /// <summary>
        /// Size of the value's range: a counter that wraps from prev to curr advanced by
        /// getUnitMaxSize() - prev + curr. Counter64 cannot hold 2^64, so its wrap is one short.
        /// </summary>
        public ulong getUnitMaxSize()
        {
            return type == "COUNTER64" ? ulong.MaxValue : (ulong)uint.MaxValue + 1;
        }
    }
}
