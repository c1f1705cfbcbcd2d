/*
 * Holds one value-mapping rule: a comma-separated list of exact values and numeric ranges, plus
 * the string to report when a computed value falls in that list. SetKeyId stores the list from a
 * "Map.<n>" entry and SetMappedValue stores the result string from the matching "MapValue.<n>"
 * entry, and the two may arrive in either order. isInRange first tries an exact string match, then
 * checks each dashed item as an inclusive numeric range, handing items with more than one dash to
 * NegativeRegex to split out negative bounds. GetValue then supplies the mapped string once a
 * match is found.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.snmp.parser
{
	public class Mapping
    {
        /// <summary>
        /// Shared by all instances; CharCount calls it without a null check, so it has to stay
        /// non-null.
        /// </summary>
        static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(Mapping)), null, null);
		

        /// <summary>
        /// The full "Map.&lt;n&gt;" key, set by SetKeyId or by SetMappedValue with the key that
        /// MappingTable builds.
        /// </summary>
        private string keyId; 
        /// <summary>
        /// Raw comma-separated list such as "1,2,4-5"; only SetKeyId sets it, and StringContains
        /// needs it to be non-null.
        /// </summary>
        private string rangeValueStr;
        /// <summary>
        /// The same list split on commas, kept only when the list holds at least one dash; null
        /// means only exact matches are possible.
        /// </summary>
        private string[] rangeList;
        /// <summary>
        /// Result string reported on a match; if no MapValue entry arrives it stays the number
        /// after "Map.".
        /// </summary>
        private string mappedValue;


        public Mapping ()
        {
        }

        /// <summary>
        /// Requires a key of exactly two dot-separated parts whose first is "Map": "Map.3" with
        /// "1,4-5" is accepted, while "Map.3.1" or "Value.3" is logged and throws
        /// InvalidParameterException. Null arguments are rejected the same way.
        /// </summary>
        public void SetKeyId (string configKey, string rangeOfValues)
        {
            if (configKey == null || rangeOfValues == null )
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("SetKeyId: Invalid config parameter. Expected input format Map.# and 1,2,4-5,6,9-1");
                }
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String ("AG_ERR_INV_020", 2));
            }
            string[] keysplit = configKey.Split (new char[] {'.'});
            if (keysplit.Length != 2)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("SetKeyId: Unabled to decipher mapping key, expected format is Map.#; instead received " + configKey);
                }
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String ("AG_ERR_INV_020", 2));
            }

            if (keysplit[0].Equals("Map"))
            {
                this.keyId = configKey;
                this.rangeValueStr = rangeOfValues;
                // Items without a dash are matched only by StringContains, so the split list is
                // kept just when some item could be a range.
                if (rangeValueStr.Contains("-"))
                {
                    rangeList = rangeValueStr.Split(new char[] {','});
                }
                //If the value goup is range we need to save it.

                if (this.mappedValue == null) // means we've not been set. 
                {
                    // Falls back to the key's number, e.g. "3" for "Map.3", only when
                    // SetMappedValue has not already run, so an earlier MapValue entry is kept.
                    this.mappedValue = keysplit[1];
                }
                return;
            }
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("SetKeyId: Invalid config key, expected Map.#; instead received " + configKey);
                }

                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_020", 2));
            }
        }

        public string GetKeyId ()
        {
            return (this.keyId);
        }

        /// <summary>
        /// pKeyId must start with "Map" and configKey must end with its number: with pKeyId
        /// "Map.3", "MapValue.3" passes and "MapValue.4" throws. Unlike SetKeyId, the number of key
        /// parts is not checked.
        /// </summary>
        public void SetMappedValue (string pKeyId, string configKey, string pMappedValue)
        {
            string[] configKeysplit = pKeyId.Split(new char[] {'.'});
            if (configKeysplit[0].Equals("Map") == false)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("SetMappedValue: Invalid mapping key syntax. Expected Map.#; instead recevied " + pKeyId);
                }
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String ("AG_ERR_SNMP_013", 2));
            }
            if (configKey.EndsWith (configKeysplit[1]) == false)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("SetMappedValue: Keys mismatch. The number portion of the two keys must match: " + pKeyId + " " + configKey);
                }
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String ("AG_ERR_SNMP_012", 2));
            }

            // Overwrites any mapped value, including the fallback number SetKeyId may have stored.
            this.keyId = pKeyId;
            this.mappedValue = pMappedValue;
            return;
        }

        public string GetValue ()
        {
            return (this.mappedValue);
        }

            /**
             * Check if the computed value falls with in the range or equal to the string value
             * 
             * return Yes/No
             */
        public bool isInRange(string val)
        {
            bool stringval = StringContains(val);
            if (!stringval && rangeList != null)
            {

                foreach (string item in rangeList)
                {
                    // One dash means a plain "a-b" range; two or more mean at least one bound is
                    // negative, as in "-10--5".
                    int charcount = CharCount(item, '-');
                //Here know we have a <# - > to <#->
                    if (item.Contains ("-")  && charcount >1)
                    {

                        //NEGATIVE NUMBER CODE
                        System.Globalization.CultureInfo format = System.Threading.Thread.CurrentThread.CurrentCulture;
                        if (Logger != null)
                            Logger.DebugFormat("Mapping checking for localization [ {0} ] on value [{1}]", format, val);
                        // The computed value is parsed through Utility.LocalizedDoubleTryParse
                        // with the current thread's culture, while the bounds use double.Parse.
                        double cVal = Utility.LocalizedDoubleTryParse(val, format, Logger);
                        // For "-10--5" this yields "-10" and "-5", so values from -10 to -5
                        // inclusive match.
                        string[] negNum = Mapping.NegativeRegex(item, Logger);
                        double startVal = double.Parse(negNum[0]);
                        double endVal = double.Parse(negNum[1]);
                        if ((cVal >= startVal) && (cVal <= endVal))
                        {
                            stringval = true;
                            break;
                        }
                    }
                        
                    else if (item.Contains("-"))
                    {
                        System.Globalization.CultureInfo format = System.Threading.Thread.CurrentThread.CurrentCulture;
                        if (Logger != null)
                            Logger.DebugFormat("Mapping checking for localization [ {0} ] on value [{1}]", format, val);
                        double cVal = Utility.LocalizedDoubleTryParse(val, format, Logger);
                        // Splitting "4-5" on the dash gives "4" and "5"; in this branch both
                        // bounds are non-negative numbers.
                        string[] values = item.Split('-');
                        double startVal = double.Parse(values[0]);
                        double endVal = double.Parse(values[1]);
                        if ((cVal >= startVal) && (cVal <= endVal))
                        {
                            stringval = true;
                            break;
                        }
                    }
               }

            }
            return (stringval);
        }
        //A little method to count the occurances of a character in a string
        private int CharCount(string s, char c1)
        {
            int count = 0;
            try
            {
                if (s != null)
                {
                    Logger.DebugFormat("Mapping counting [{0}] in [{1}]", s, c1);
                    foreach (char c in s)
                    {
                        if (c1 == c)
                            count++;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("CharCount exception count [{0}] ex {1}", count, e);
                count = 0;
            }
            Logger.DebugFormat("Count of [{0}] is [{1}]", c1, count);
            return count;
        }
        //The regex that returns a pair of ints or string pair from the value stored at keyid
        public static string[] NegativeRegex(string s, dradaria.agent.framework.IAgentLog m_logger)
        {

            string[] returnVal = new string[2];
            if (s != null)
            {
                //trim all the whitespace from the match string
                string trimmed = Regex.Replace(s, @"\s+", "");
                m_logger.DebugFormat("Negative Number in range [{0}]", trimmed);
                // check for isNegative on the start of the string.  Returns the proper value for startRange (returnVal[0])
                if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^-[1-9][0-9]{0,20}"))
                {
                    MatchCollection firstRange = Regex.Matches(trimmed, @"^-[1-9][0-9]{0,20}");
                    returnVal[0] = firstRange[0].Value;
                    m_logger.DebugFormat("First number is negative [{0}]", returnVal[0]);
                }
                else if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^[1-9][0-9]{0,20}"))
                {
                    MatchCollection firstRange = Regex.Matches(trimmed, @"^[1-9][0-9]{0,20}");
                    returnVal[0] = firstRange[0].Value;
                    m_logger.DebugFormat("First number is positive [{0}]", returnVal[0]);
                }
                else
                {
                    m_logger.ErrorFormat("Error parsing First number of [{0}] ", trimmed);
                    throw new Exception("Error parsing first number in [" + trimmed + "]");
                }
                // check for isNegative on the end of the string, Returns the proper value for endRange (returnVal[1])
                if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"[0-9]--[1-9][0-9]{0,20}$"))
                {
                    MatchCollection secondRange = Regex.Matches(trimmed, @"[0-9]--[1-9][0-9]{0,20}$");
                    m_logger.DebugFormat("Second match Returned [{0}] parsing out Negative Value", secondRange[0].Value);
                    returnVal[1] = secondRange[0].Value.Substring(2);
                    m_logger.DebugFormat("Second number is negative [{0}]", returnVal[1]);
                }
                else if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"[0-9]-[1-9][0-9]{0,20}$"))
                {
                    MatchCollection secondRange = Regex.Matches(trimmed, @"[0-9]-[1-9][0-9]{0,20}$");
                    m_logger.DebugFormat("Second match Returned [{0}] parsing out Positive Value", secondRange[0].Value);
                    returnVal[1] = secondRange[0].Value.Substring(2);
                    m_logger.DebugFormat("Second number is positive [{0}]", returnVal[1]);
                }
                else
                {
                    m_logger.ErrorFormat("Error parsing Second number of [{0}] ", trimmed);
                    throw new Exception("Error parsing second number in [" + trimmed + "]");
                }
                // add some sanity checking, if the first is > the second, stuff breaks.
                double startVal = double.Parse(returnVal[0]);
                double endVal = double.Parse(returnVal[1]);
                // A reversed range is only logged; the pair is still returned, and isInRange can
                // then never match it, since no value is both at least the start and at most the
                // end.
                if (startVal > endVal)
                {

                    m_logger.ErrorFormat("Error Invalid range [{0}]  startRange [{1}] > endRange [{2}]", trimmed, startVal, endVal);

                }
            }
            return returnVal;
        
        }




        /// <summary>
        /// Writes the key, range list and mapped value to the debug log; does nothing when debug
        /// logging is off.
        /// </summary>
        public void print ()
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Mapping ---------");
                Logger.Debug("ID= " + this.keyId);
                Logger.Debug("Range or Value=" + this.rangeValueStr);
                Logger.Debug("Mapped Value= " + this.mappedValue);
                Logger.Debug("END MAPPING-----------");
            }
        }

        /// <summary>
        /// Returns true when val equals one comma-separated item exactly, with no trimming or
        /// numeric parsing, so "4" matches "1,4" but not "1, 4", and it is not found inside "3-5".
        /// Requires SetKeyId to have stored the list.
        /// </summary>
        public bool StringContains (string val)
        {
            bool stringval = false;

            string[] valist = rangeValueStr.Split (new char[] {','});
            foreach (string item in valist)
            {
                if (item == val)
                {
                    stringval = true;
                    return (stringval);
                }
            }
            return (stringval);
        }

    }
}
