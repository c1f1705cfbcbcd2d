/*
 * Collects the Map and MapValue entries of one configuration into Mapping objects keyed "Map.<n>",
 * so a range list and its result string with the same number meet in one object whatever order
 * they arrive in. getMappedValue then looks for a Mapping whose list covers a computed value and
 * returns its result string.
 */
using System;
using System.Collections;
using dradaria.agent.framework.util;
using dradaria.agent.framework.exception;

namespace dradaria.agent.module.snmp.parser
{
	public class MappingTable
    {
        /// <summary>
        /// Keyed "Map.&lt;n&gt;"; Hashtable enumeration order is not insertion order.
        /// </summary>
        private Hashtable mapTable = new Hashtable ();

        public MappingTable ()
        {
        }
        
        public void addMapping (string configKey, string configValue)
        {
            if (configKey == null)
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String ("AG_ERR_SNMP_014", 2));
                }
            string[] configKeysplit = configKey.Split(new char[] {'.'});
            if (configKeysplit.Length < 2)
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_015", 2) + ":" + configKey);
                }
            // Both "Map.3" and "MapValue.3" reduce to the table key "Map.3".
            string tempKey = "Map." + configKeysplit[1];
                // Create the mapping. Mapping(s) are stored in a hash table.
            Mapping mappingObj = (Mapping) mapTable[tempKey];
            if (mappingObj == null)
            {
                //mapTable is a hashtable. the key is the mapKeyId
                mappingObj = new Mapping();
                mapTable.Add(tempKey, mappingObj);
            }
            //Split the key to check what we got, 
            if (configKeysplit[0].Equals ("Map") )
            {
                mappingObj.SetKeyId(configKey, configValue);
                return;
            }
            else if (configKeysplit[0].Equals ("MapValue"))
            {
                mappingObj.SetMappedValue(tempKey, configKey, configValue);
                return;
            }
            else
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_015", 2) + ":" + configKey);
            }
            
            }

        /// <summary>
        /// Returns null when no Mapping covers the value. When lists overlap, which Mapping wins
        /// depends on Hashtable enumeration order.
        /// </summary>
        public string getMappedValue(string computedValue)
        {
            string returnVal = null;
            //Get the list of retieved Values, and the ranges to check them

            foreach (Mapping val in mapTable.Values)
            {
                if (val.isInRange (computedValue))
                {
                    returnVal = val.GetValue();
                    break;
                }
            }
            return (returnVal);
        }

        public void print ()
        {
            foreach (Mapping m in mapTable.Values)
            {
                    m.print ();
            }
        }
    }
}
