/*
 * Builds scan details from configuration keys and evaluates them into one result record for a
 * task. add groups keys of the form "Scandetail.<n>.<child>" into SnmpScanDetail objects, routing
 * Map, MapValue and Regex children into each detail. processRecipe walks the details in sorted key
 * order, replaces recipe variables with current, previous or delta values of the GroupManager's
 * SNMP variables, lets each detail evaluate its recipe, then checks the result against the unit
 * type and a few name-specific rules. The first error stops the walk, and the record then carries
 * only that error message.
 */
using System;
using System.Collections;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.snmp.parser
{
    public class ScanDetailManager
    {
        static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ScanDetailManager)), null, null);
        
        /// <summary>
        /// Keyed by the first two key segments, e.g. "Scandetail.2"; processRecipe sorts these
        /// keys.
        /// </summary>
        private Hashtable scanDetailHash = new Hashtable();

        public ScanDetailManager ()
        {
        }

        /// <summary>
        /// Ignores a null key and throws for one not starting with "Scandetail". Keys need at least
        /// three dot-separated parts, and Map, MapValue and Regex children a fourth, as in
        /// "Scandetail.2.Map.1". Unknown child names are ignored without error.
        /// </summary>
        public void add (String pKey, String pValue)
        {
            if (pKey != null)
            {
                if (pKey.StartsWith ("Scandetail"))
                {
                    string[] keySequence = pKey.Split('.');
                    // Groups "Scandetail.2.Recipe" and "Scandetail.2.Type" under "Scandetail.2".
                    StringBuilder buff = new StringBuilder(keySequence[0]);
                    buff.Append(".").Append(keySequence[1]);
                    System.String tempKey = buff.ToString();
                    SnmpScanDetail scanDetail = (SnmpScanDetail)scanDetailHash[tempKey];
                    if (scanDetail == null)
                    {
                        scanDetail = new SnmpScanDetail();
                        scanDetailHash.Add(tempKey, scanDetail);
                    }

                    string childKey = keySequence [2];
                    if ("Recipe".Equals (childKey))
                        scanDetail.Recipe = pValue;
                    else if ("ScandetailName".Equals (childKey))
                        scanDetail.ScanDetailName = pValue;
                    else if ("Type".Equals (childKey))
                        scanDetail.UnitType = pValue;
                    else if ("Map".Equals (childKey) || "MapValue".Equals (childKey))
                        scanDetail.addMapping(keySequence[2] + "."+keySequence[3],pValue);
                    else if ("Regex".Equals(childKey))
                    {
                        scanDetail.addRegex(keySequence[2] + "." + keySequence[3], pValue);
                    }
                                        
                    return;
                }
                else
                {
                    if(Logger.IsErrorEnabled)
                    {
                        Logger.Error(" Failed to decipher grammar, \"Scandetail\" expected instead of " + pKey);
                    }
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String ("AG_ERR_SNMP_006", 2));
                }
            }
            
        }

        public System.Collections.ArrayList getScanDetailList()
        {
            // Returns a new list holding the details; adding to or removing from it does not
            // change this manager.
            return new System.Collections.ArrayList (scanDetailHash.Values);
        }

        /// <summary>
        /// Replaces every space-separated token of the recipe that equals token. Only whole tokens
        /// are replaced, so "$a" leaves "$ab" as it is.
        /// </summary>
        internal static string ReplaceToken(string recipe, string token, string value)
        {
            // Splitting on single spaces keeps the empty parts from repeated spaces, so the
            // original spacing survives the join.
            return string.Join(" ", Array.ConvertAll(recipe.Split(' '), part => part == token ? value : part));
        }
        
        /// <summary>
        /// taskId must be an integer string, since int.Parse throws otherwise. Returns one T_Data
        /// whose Cooked array has one entry per scan detail only when every detail succeeds; on the
        /// first error it carries that message and no Cooked data.
        /// </summary>
        public DTOResponse processRecipe (GroupManager groupManager, string taskId)
        {
            string errMsg = null;
            T_Data data = new T_Data();
            data.TaskID = int.Parse(taskId);
            data.LocalScanTime = Utility.GetCurrentTimeString();
            // Sized for every detail; slots are filled in order and only handed out when all
            // details succeed.
            T_Cooked[] cookedDataArray = new T_Cooked[scanDetailHash.Count];
            int index = 0;
            ArrayList scansetKeys = new ArrayList (scanDetailHash.Keys);
            // Default string sorting orders keys as text, so "Scandetail.10" comes before
            // "Scandetail.2".
            scansetKeys.Sort ();
			// Called once before any detail is evaluated; calculateDelta later reads
			// groupManager.IsDeviceResetDetected.
			groupManager.hasRebooted();

            foreach (string scanDetailKey in scansetKeys)
            {
                SnmpScanDetail theScan = (SnmpScanDetail)scanDetailHash[scanDetailKey];
				string scanDetailName = theScan.ScanDetailName;
                
                if (Logger.IsDebugEnabled)
                    Logger.Debug ("Processing scan detail: " + scanDetailName + " for task: " + taskId);
                string scanRecipe = theScan.Recipe;
                string scanDetailType = theScan.UnitType;
                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat ("Scandetailtype is [{0}]", scanDetailType);
                if (Logger.IsDebugEnabled)
                Logger.Debug("Preparing to parse recipe: " + scanRecipe + " for task: " + taskId);
                
                // Variables are found only as whole space-separated tokens; "$a+1" would be looked
                // up as the identifier "a+1".
                string[] recipeToken = scanRecipe.Split (new char[] {' '});
                foreach (string token in recipeToken)
                {
                    // Only '$' (current value), '_' (previous value) and '^' (delta) tokens are
                    // replaced; other tokens, including '#'-prefixed ones, stay in the recipe as
                    // written.
                    if (token.StartsWith("$") || token.StartsWith("_") || token.StartsWith("^"))
                    {
                        //remove the first character.
                        string snmpIdentifier = token.Substring (1);
                        SnmpVariable v = groupManager.getSnmpVariable (snmpIdentifier);
                        Hashtable h = evaluateRecipeVariable(groupManager,v, token);
                        errMsg = (string)h["errorMsg"];
                        if (errMsg != null)
                        {
                            break; // recipe loop break, await we can't go any further.
                        }
                            
                        string repValue = (string)h["replacementValue"];
                        // Every whole occurrence is replaced at once, so when a variable appears
                        // twice the second evaluation finds nothing left to replace.
                        scanRecipe = ReplaceToken(scanRecipe, token, repValue);
                    }
                }
                
                string value = null;
				bool customMapping = false;
                // A variable error skips recipe evaluation and leaves value null.
                if (string.IsNullOrEmpty(errMsg))
                {
                // When customMapping comes back true, the unit-type checks below are skipped.
                value = theScan.processRecipe(scanRecipe, scanDetailType, out customMapping);
				if (!customMapping)
				{
	            switch (theScan.UnitType)
	                {
                	case "PERCENT" :
							/*
							 * 	once we got a result sometimes the recipe may send a percentage 
							 * 	greater than 100%. So here we are checking if the value is 
							 * 	greater than 100 and if so resetting it to 100% max.
							 */
			                long percentVal = 0;
							// Unlike the integer types, an empty or non-numeric value is an error
							// for PERCENT.
							if (!string.IsNullOrEmpty(value) && long.TryParse(value, out percentVal))
							{
								if (percentVal > 100)
								{
									value = "100";
									if (Logger.IsDebugEnabled) Logger.Debug("Task: " + taskId + " RecipeSentence: " + scanRecipe 
										+ " Return value is: "+ value);
									if (Logger.IsDebugEnabled) Logger.Debug("Task: " + taskId + " Recipe for percentage calculation returned a value greater than 100, resetting the value to 100 ");
								}
							}
							else
							{
									errMsg = "201 Non numeric value returned by SNMP for " + scanDetailName;
									if (Logger.IsErrorEnabled)
										Logger.ErrorFormat("Non numeric value returned by SNMP for {0} ,Value={1}", scanDetailName, value);
							}
							break;
                	case "INT8":
                    	case "INT16":
                    	case "INT32":
                    	case "INT64":
			                long signedIntValue=0;
							// An empty value passes; only a non-empty string that does not parse
							// as a signed 64-bit integer is an error.
							if (!string.IsNullOrEmpty(value) && !long.TryParse(value, out signedIntValue))
							{
									errMsg = "201 Non numeric value returned by SNMP for " + scanDetailName;
									if (Logger.IsErrorEnabled)
										Logger.ErrorFormat("Int64 Parse Non numeric value returned by SNMP for {0} ,Value={1}", scanDetailName, value);
							}
							break;
					case "UINT8":
                    	case "UINT16":
                    	case "UINT32":
                    	case "COUNTER32":
					case "TIMETICKS":
                    	case "UINT64":
					case "COUNTER64":
							ulong unsignedIntValue=0;
							// Same rule for unsigned types, so "-1" fails ulong parsing and is an
							// error.
							if (!string.IsNullOrEmpty(value) && !ulong.TryParse(value, out unsignedIntValue))
							{
									errMsg = "201 Non numeric value returned by SNMP for " + scanDetailName;
									if (Logger.IsErrorEnabled)
										Logger.ErrorFormat("UInt64 Parse Non numeric value returned by SNMP for {0} ,Value={1}", scanDetailName, value);
							}
							break;
				}
				}
                }

				// An empty result from a custom mapping is only logged; the detail still succeeds
				// with a null value.
				if (customMapping && string.IsNullOrEmpty(value))
				{
					if (Logger.IsErrorEnabled)
						Logger.ErrorFormat("custom mapping has returned a null, PASSING NULL TO DATABASE, please check the mapping");
					if (Logger.IsErrorEnabled)
						Logger.ErrorFormat("NULL MAPPING DETECTED the service might be working however it needs to be changed SNMP for {0} ,Value={1}", scanDetailName, value);
				}

                if (scanDetailName.Contains("SNMP20651_MAXCAPACIT") || scanDetailName.Contains("SNMP20651_LEVEL"))
                {

                    if (Logger.IsDebugEnabled)
                        Logger.Debug("Checking Printer Toner Service 20651 return values: " + scanDetailName + " for task: " + taskId);
                    
                  long tonerCheckValue = 0;
                  // A negative toner value sets the error, and break leaves the scan-detail loop
                  // at once, skipping all remaining details.
                  if (!string.IsNullOrEmpty (value) && (long.TryParse(value, out tonerCheckValue) && tonerCheckValue < 0))
                { 
                   if (Logger.IsDebugEnabled)
                  Logger.Debug("Negative Value detected for Toner : " + scanDetailName + " Value: " + tonerCheckValue);
                  errMsg = "201 SNMP value for Printer Toner Level is negative - PrinterToner Levels might not be supported for this printer; please check with vendor " + scanDetailName + " value" + tonerCheckValue;

                    break;
                } 
                }

                // Details whose name contains this text carry an epoch value that is turned into
                // elapsed seconds before being stored.
                if (scanDetailName.Contains("SNMP241_9"))
                {

                    if (Logger.IsDebugEnabled)
                        Logger.Debug("Checking Netapp Service return values: " + scanDetailName + " for task: " + taskId);

                    ulong deviceEpoch = 0;

                    // The value is taken as seconds since the Unix epoch and replaced by the
                    // seconds elapsed since then, e.g. now 1000 and device 400 give "600". Zero
                    // passes through as "0".
                    if (!string.IsNullOrEmpty(value) && ulong.TryParse(value, out deviceEpoch))
                    {
                        if (deviceEpoch == 0)
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.Debug("Zero epoch!! : " + scanDetailName + " Value: " + deviceEpoch);
                            value = deviceEpoch.ToString();
                        }
                        else
                        {
                            DateTime baseEpoch = System.DateTime.Now;
                            DateTime epochStart = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                            ulong nowepoch = System.Convert.ToUInt64(baseEpoch.ToUniversalTime().Subtract(epochStart).TotalSeconds);

                            if (Logger.IsDebugEnabled)
                                Logger.Debug("Nowepoch: " + nowepoch);
                            
                            if (Logger.IsDebugEnabled)
                                Logger.Debug("deviceEpoch: " + deviceEpoch);
                            // A device time ahead of the local clock is an error and ends the
                            // loop.
                            if (nowepoch >= deviceEpoch)
                            {
                                ulong epochcalcValue = nowepoch - deviceEpoch;
                                if (Logger.IsDebugEnabled)
                                    Logger.Debug("Nowepoch - deviceEpoch: " + epochcalcValue);
                                value = epochcalcValue.ToString();
                                if (Logger.IsDebugEnabled)
                                    Logger.Debug("Nowepoch - deviceEpoch: " + value);
                            }
                            else
                            {
                                if (Logger.IsDebugEnabled)
                                    Logger.Debug("device epoch value is less than now epoch!! : " + scanDetailName + " Value: " + value);
                                errMsg = "201 SNMP value LastPartnerContact as epoch has less value than now epoch  " + scanDetailName + " value" + value;

                                break;

                            }
                        }

                    }
                    else
                    {
                        // For this detail an empty or non-numeric value is an error, unlike for
                        // the integer unit types.
                        if (Logger.IsDebugEnabled)
                            Logger.Debug("Null or non numeric value forepoch!! : " + scanDetailName + " Value: " + value);
                        errMsg = "201 SNMP value LastPartnerContact as epoch has returned Null or non numeric  " + scanDetailName + " value" + value;
                        
                      break;
                    }
                }
                
                // Only successful details take a slot; the first error is logged and ends the
                // loop.
                if (string.IsNullOrEmpty(errMsg))
                    {
                      T_Cooked td = new T_Cooked();
                      td.ScanDetail = scanDetailName;
				      td.CookedData = value;
                      cookedDataArray [index++] = td;
                    }
                else
                    {
                        if(Logger.IsErrorEnabled)
                            Logger.Error("Error occured while evaluating scandetail: " + scanDetailName);
                        if (Logger.IsErrorEnabled)
                            Logger.Error(errMsg);
                        break; //exit the for loop
                    } 
                
            }
            // Null after a fully successful walk; otherwise the first error, led by its numeric
            // code such as 201.
            data.ErrorMessage = errMsg;
            // Cooked stays unset on any error, so results from details processed before it are not
            // sent.
            if (errMsg == null)
            { // successfully processed all the scan details
                data.Cooked = cookedDataArray ;
            }
            T_Data [] dataArray = {data};
            return new DTOResponse(dataArray);
        }

         /// <summary>
         /// Returns a Hashtable holding either "errorMsg" or "replacementValue", chosen by the
         /// name's first character. Code 201 means no current value and 202 means no previous value
         /// yet, as on a first run; '^' checks current before previous and then defers to
         /// calculateDelta. Any other prefix throws InvalidParameterException.
         /// </summary>
         private Hashtable evaluateRecipeVariable(GroupManager groupManager, SnmpVariable snmpVar, string varName)
        {
            Hashtable result = new Hashtable(2);
            string currentValue = snmpVar.getCurrentValue();
            string previousValue = snmpVar.getPreviousValue();

            if (varName.StartsWith("$"))
            {
                if (currentValue == null)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.Error("201 Internal error, snmp variable not updated");

                    result.Add("errorMsg", "201 " + NLocalMsg.Get_Exception_String(new String[] { "AG_ERR_SNMP_017" }));
                }
                else
                {
                    result.Add("replacementValue", currentValue);
                }
            }
            else if (varName.StartsWith("_"))
            {
                if (previousValue == null)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.Error("202  Run-time warning. Task executed for first time ");

                    result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String(new String[] { "AG_ERR_DEF_005" }));
                }
                else
                {
                    result.Add("replacementValue", previousValue);
                }
            }
            else if (varName.StartsWith("^"))
            {
                if (currentValue == null)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.Error("201 Internal error, snmp variable not updated");

                    result.Add("errorMsg", "201 " + NLocalMsg.Get_Exception_String(new String[] { "AG_ERR_SNMP_017" }));
                }
                else if (previousValue == null)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.Error("202  Run-time warning. Task executed for first time ");

                    result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String(new String[] { "AG_ERR_DEF_005" }));
                }
                else
                {                
                    if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("evaluateRecipeVariable VariableName:{0} Datatype: {1}",snmpVar.getName(), snmpVar.getType());
                    result = calculateDelta(snmpVar, groupManager);
                }
            }
            else if (varName.StartsWith("#"))
            {
                //Process the magnitize variable. 
                if (varName.Length > 1)
                {
                    if (previousValue == null)
                    {
                        if (Logger.IsErrorEnabled)
                            Logger.Error("202  Run-time warning. Task executed for first time ");

                        result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String(new String[] { "AG_ERR_DEF_005" }));
                    }
                    else
                    {

                        // Takes # as a value and returns the higher value of the two, taking overflow into account. 
                        UInt64 current = UInt64.Parse(currentValue);
                        // The larger of the two is returned as its original text and a tie returns
                        // the previous value, e.g. previous 7 and current 5 give "7".
                        UInt64 previous = UInt64.Parse(previousValue);
                        string ret = null;
                        if (current > previous)
                        {
                            ret = currentValue;
                        }
                        else
                        {
                            ret = previousValue;
                        }
                        result.Add("replacementValue", ret);
                    }
                }
            }
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("evaluateRecipeVariable: Recipe variable must start with one of: '$', '_', '^', '#':" + varName);
                }

                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_037",2));
            }
            return (result);
        }

        /// <summary>
        /// Chooses signed or unsigned arithmetic from the variable's type text; the checks use
        /// StartsWith, so "UINT" covers UINT8 through UINT64, and "INT" does not catch "UINT".
        /// </summary>
        private Hashtable calculateDelta(SnmpVariable var, GroupManager manager)
        {
            Hashtable result = new Hashtable(2);
            string variableType = var.getType();
            if(Logger.IsInfoEnabled)
                Logger.InfoFormat("calculateDelta VariableName:{0} Datatype: {1}", var.getName(), variableType);

            // Signed values (types starting with "INT") are parsed signed; their delta is the
            // plain difference, which may be negative.
            if (variableType.StartsWith("INT"))
            {
                result.Add("replacementValue", (Int64.Parse(var.getCurrentValue()) - Int64.Parse(var.getPreviousValue())).ToString());
            }
            else if (variableType.StartsWith("UINT")
			|| variableType.StartsWith("COUNTER32") 
			|| variableType.StartsWith("TIMETICKS")
			|| variableType.StartsWith("COUNTER64") )
            {
                UInt64 currValue = UInt64.Parse(var.getCurrentValue());
                UInt64 prevValue = UInt64.Parse(var.getPreviousValue());

                // A reading at or above the previous one gives the plain difference, e.g. 150
                // after 100 gives "50". A smaller reading is reboot error 203 if the manager
                // detected a reset, otherwise a wrap: with unit max 100, previous 90 and current 5
                // the delta is 100 - 90 + 5 = 15.
                if (currValue >= prevValue)
                {
                    UInt64 deltaVal = currValue - prevValue;
                    result.Add("replacementValue",deltaVal.ToString ());
                }
                else
                {
                    // Device has been reset?
						if (manager.IsDeviceResetDetected)
						{
		                        if (Logger.IsErrorEnabled)
						Logger.Error("203 Device has been rebooted.");
		                        result.Add("errorMsg", "203 " + NLocalMsg.Get_Exception_String(new String[] { "AG_ERR_DEF_006" }));
						}
						else
						{
		                            // counter has wrapped.
		                            ulong deltaVal = var.getUnitMaxSize() - prevValue + currValue;
		                            if (Logger.IsDebugEnabled)
		                                Logger.Debug("SNMP CounterWrap: uCurrentValue: " + currValue + " uPreviousValue:" + prevValue + " Result:" + deltaVal);
		                            result.Add("replacementValue",deltaVal.ToString ());
                    	}
				}

            }
            else
            {
                // Types that are neither signed nor unsigned integers get error 102 instead of a
                // delta.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("102 Cannot apply delta value recipe on non integer type for variable named: " + var.getName());
                }
                result.Add ("errorMsg", "102 " + NLocalMsg.Get_Exception_String(new String[] { "AG_ERR_SNMP_016", var.getName()}));
            }
            return (result);
        }
        
        /// <summary>
        /// Logs each detail's name, recipe and unit type at debug level, then calls the detail's
        /// own print.
        /// </summary>
        public void printValues()
        {
            foreach (SnmpScanDetail d in scanDetailHash.Values)
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug(d.ScanDetailName + ": " + d.Recipe + ",  " + d.UnitType);
                d.print ();
            }
        }

        /// <summary>
        /// Returns the live table, so changes made by callers affect later processRecipe runs.
        /// </summary>
        public Hashtable getScanDetailHash()
        {
            return (this.scanDetailHash);
        }

        
    }
}
