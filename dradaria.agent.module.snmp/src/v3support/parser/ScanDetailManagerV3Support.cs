/*
 * Turns SNMP scan-detail definitions into computed results for one task. add builds one
 * SnmpScanDetail per "Scandetail.N" prefix from dotted key/value pairs. processRecipe walks these
 * entries in sorted key order. It substitutes recipe variables from the current and previous SNMP
 * values held by the group manager, then evaluates each recipe and checks the result against its
 * unit type and a few name-specific rules. Everything is packed into a single T_Data response, and
 * the first scan detail that fails ends the run, so the response carries that error instead of
 * results.
 */
using System;
using System.Collections;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.snmp.v3support.parser
{
  public class ScanDetailManagerV3Support
  {
    private static AgentLog Logger;
    /// <summary>
    /// Keyed by the first two dot parts of the incoming key, such as "Scandetail.3", with one
    /// SnmpScanDetail per key.
    /// </summary>
    private Hashtable scanDetailHash = new Hashtable();

    static ScanDetailManagerV3Support() {
      // Log output goes under the logger name of the non-v3 ScanDetailManager type.
      ScanDetailManagerV3Support.Logger = new AgentLog(log4net.LogManager.GetLogger(typeof (dradaria.agent.module.snmp.parser.ScanDetailManager)), null, null);
    }

    public ScanDetailManagerV3Support()
    {
    }

    /// <summary>
    /// Keys need at least three dot-separated parts, and Map, MapValue and Regex need a fourth, or
    /// indexing throws. For example, "Scandetail.3.Map.1" becomes mapping "Map.1" on the
    /// "Scandetail.3" entry. An entry is created on the first sight of a prefix, even when its
    /// field name is unknown and the value is then dropped.
    /// </summary>
    public void add(string pKey, string pValue)
    {
      if (pKey == null)
        return;
      if (pKey.StartsWith("Scandetail"))
      {
        string[] keyParts = pKey.Split('.');
        StringBuilder stringBuilder = new StringBuilder(keyParts[0]);
        stringBuilder.Append(".").Append(keyParts[1]);
        string key = stringBuilder.ToString();
        SnmpScanDetail snmpScanDetail = (SnmpScanDetail) this.scanDetailHash[key];
        if (snmpScanDetail == null)
        {
          snmpScanDetail = new SnmpScanDetail();
          this.scanDetailHash.Add(key, snmpScanDetail);
        }
        string field = keyParts[2];
        if ("Recipe".Equals(field))
        {
          snmpScanDetail.Recipe = pValue;
        }
        else if ("ScandetailName".Equals(field))
        {
          snmpScanDetail.ScanDetailName = pValue;
        }
        else if ("Type".Equals(field))
        {
          snmpScanDetail.UnitType = pValue;
        }
        else if ("Map".Equals(field) || "MapValue".Equals(field))
        {
          snmpScanDetail.addMapping(keyParts[2] + "." + keyParts[3], pValue);
        }
        else
        {
          if (!"Regex".Equals(field))
            return;
          snmpScanDetail.addRegex(keyParts[2] + "." + keyParts[3], pValue);
        }
      }
      else
      {
        // A key without the Scandetail prefix is logged and rejected with an exception, not
        // ignored.
        if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
          ScanDetailManagerV3Support.Logger.Error(" Failed to decipher grammar, \"Scandetail\" expected instead of " + pKey);
        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_006", 2));
      }
    }

    public ArrayList getScanDetailList()
    {
      // Returns a new list in the hashtable's own unordered sequence.
      return new ArrayList(this.scanDetailHash.Values);
    }

    /// <summary>
    /// taskId must parse as an int, or this throws before any work. The result array is sized to
    /// the number of scan details and filled in evaluation order.
    /// </summary>
    public DTOResponse processRecipe(GroupManagerV3Support groupManager, string taskId)
    {
      string errorMessage = null;
      T_Data tData = new T_Data();
      tData.TaskID = int.Parse(taskId);
      tData.LocalScanTime = Utility.GetCurrentTimeString();
      T_Cooked[] tCookedArray = new T_Cooked[this.scanDetailHash.Count];
      int cookedCount = 0;
      ArrayList scanDetailKeys = new ArrayList(this.scanDetailHash.Keys);
      // Default string sort, so "Scandetail.10" is evaluated before "Scandetail.2".
      scanDetailKeys.Sort();
      // Called once before any recipe is evaluated, ahead of the IsDeviceResetDetected reads
      // inside calculateDelta.
      groupManager.hasRebooted();
      foreach (string scanDetailKey in scanDetailKeys)
      {
        SnmpScanDetail snmpScanDetail = (SnmpScanDetail) this.scanDetailHash[scanDetailKey];
        string scanDetailName = snmpScanDetail.ScanDetailName;
        if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
          ScanDetailManagerV3Support.Logger.Debug("Processing scan detail: " + scanDetailName + " for task: " + taskId);
        string recipe = snmpScanDetail.Recipe;
        string unitType = snmpScanDetail.UnitType;
        if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
          ScanDetailManagerV3Support.Logger.DebugFormat("Scandetailtype is [{0}]", unitType);
        if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
          ScanDetailManagerV3Support.Logger.Debug("Preparing to parse recipe: " + recipe + " for task: " + taskId);
        // Tokens are split on single spaces. A token starting with $, _ or ^ names a variable
        // without its prefix, and every token equal to it is replaced by its value.
        string[] recipeTokens = recipe.Split(' ');
        string replacementValue;
        foreach (string variableToken in recipeTokens)
        {
          if (variableToken.StartsWith("$") || variableToken.StartsWith("_") || variableToken.StartsWith("^"))
          {
            string variableName = variableToken.Substring(1);
            SnmpVariable snmpVar = groupManager.getSnmpVariable(variableName);
            // The token is passed with its prefix, which is how evaluateRecipeVariable chooses
            // current, previous or delta.
            Hashtable recipeVariable = this.evaluateRecipeVariable(groupManager, snmpVar, variableToken);
            errorMessage = (string) recipeVariable["errorMsg"];
            // This break only leaves the token loop; the error then skips recipe evaluation and
            // ends the scan detail loop further down.
            if (errorMessage != null)
              break;
            else
              replacementValue = (string) recipeVariable["replacementValue"];
            recipe = dradaria.agent.module.snmp.parser.ScanDetailManager.ReplaceToken(recipe, variableToken, replacementValue);
          }
        }
        string value = null;
        bool customMapping = false;
        if (string.IsNullOrEmpty(errorMessage))
        {
          value = snmpScanDetail.processRecipe(recipe, unitType, out customMapping);
          // When customMapping is set, the result came from a mapping and the numeric type checks are
          // skipped.
          if (!customMapping)
          {
            switch (snmpScanDetail.UnitType)
            {
              case "PERCENT":
                // PERCENT requires a non-empty integer. Values above 100 are clamped, so 130
                // becomes "100", and negative values pass unchanged; anything else is an error.
                long percentValue = 0;
                if (!string.IsNullOrEmpty(value) && long.TryParse(value, out percentValue))
                {
                  if (percentValue > 100)
                  {
                    value = "100";
                    if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                    {
                      ScanDetailManagerV3Support.Logger.Debug("Task: " + taskId + " RecipeSentence: " + recipe + " Return value is: " + value);
                      ScanDetailManagerV3Support.Logger.Debug("Task: " + taskId + " Recipe for percentage calculation returned a value greater than 100, resetting the value to 100 ");
                    }
                  }
                }
                else
                {
                  errorMessage = "201 Non numeric value returned by SNMP for " + scanDetailName;
                  if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
                    ScanDetailManagerV3Support.Logger.ErrorFormat("Non numeric value returned by SNMP for {0} ,Value={1}", scanDetailName, value);
                }
                break;
              case "INT8":
              case "INT16":
              case "INT32":
              case "INT64":
                long signedValue = 0;
                // Unlike PERCENT, a null or empty value passes the INT and UINT checks, and only
                // non-empty non-numeric text is an error. The width in the type name is not
                // checked: every INT type is parsed as long, and every unsigned type as ulong.
                if (!string.IsNullOrEmpty(value) && !long.TryParse(value, out signedValue))
                {
                  errorMessage = "201 Non numeric value returned by SNMP for " + scanDetailName;
                  if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
                  {
                    ScanDetailManagerV3Support.Logger.ErrorFormat("Int64 Parse Non numeric value returned by SNMP for {0} ,Value={1}", scanDetailName, value);
                    break;
                  }
                  else
                    break;
                }
                else
                  break;
              case "UINT8":
              case "UINT16":
              case "UINT32":
              case "COUNTER32":
              case "TIMETICKS":
              case "UINT64":
              case "COUNTER64":
                ulong unsignedValue = 0;
                if (!string.IsNullOrEmpty(value) && !ulong.TryParse(value, out unsignedValue))
                {
                  errorMessage = "201 Non numeric value returned by SNMP for " + scanDetailName;
                  if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
                  {
                    ScanDetailManagerV3Support.Logger.ErrorFormat("UInt64 Parse Non numeric value returned by SNMP for {0} ,Value={1}", scanDetailName, value);
                    break;
                  }
                  else
                    break;
                }
                else
                  break;
              default:
                break;
            }
          }
        }
        // A mapping that produced nothing is only logged; the empty value is still stored as the
        // result.
        if (customMapping && string.IsNullOrEmpty(value))
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.ErrorFormat("custom mapping has returned a null, PASSING NULL TO DATABASE, please check the mapping");
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.ErrorFormat("NULL MAPPING DETECTED the service might be working however it needs to be changed SNMP for {0} ,Value={1}", scanDetailName, value);
        }
        // For toner names, a negative integer sets an error and this break ends the whole scan
        // detail loop at once, skipping the error logging below. Non-numeric values pass this
        // check.
        if (scanDetailName.Contains("SNMP20651_MAXCAPACIT") || scanDetailName.Contains("SNMP20651_LEVEL"))
        {
          if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
            ScanDetailManagerV3Support.Logger.Debug("Checking Printer Toner Service 20651 return values: " + scanDetailName + " for task: " + taskId);
          long tonerLevel = 0;
          if (!string.IsNullOrEmpty(value) && long.TryParse(value, out tonerLevel) && tonerLevel < 0)
          {
            if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
              ScanDetailManagerV3Support.Logger.Debug("Negative Value detected for Toner : " + scanDetailName + " Value: " + tonerLevel);
            errorMessage = "201 SNMP value for Printer Toner Level is negative - PrinterToner Levels might not be supported for this printer; please check with vendor " + scanDetailName + " value" + tonerLevel;
            break;
          }
        }
        // Values for this name are read as a Unix time in seconds and replaced by their age
        // against the current UTC time: now 1000 and device 400 give "600". Zero is kept as "0". A
        // time ahead of now, an empty value or non-numeric text ends the loop with an error.
        if (scanDetailName.Contains("SNMP241_9"))
        {
          if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
            ScanDetailManagerV3Support.Logger.Debug("Checking Netapp Service return values: " + scanDetailName + " for task: " + taskId);
          ulong deviceEpoch = 0;
          if (!string.IsNullOrEmpty(value) && ulong.TryParse(value, out deviceEpoch))
          {
            if (deviceEpoch == 0)
            {
              if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                ScanDetailManagerV3Support.Logger.Debug("Zero epoch!! : " + scanDetailName + " Value: " + deviceEpoch);
              value = deviceEpoch.ToString();
            }
            else
            {
              DateTime now = DateTime.Now;
              ulong nowEpoch = Convert.ToUInt64((now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
              if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                ScanDetailManagerV3Support.Logger.Debug("Nowepoch: " + nowEpoch);
              if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                ScanDetailManagerV3Support.Logger.Debug("deviceEpoch: " + deviceEpoch);
              if (nowEpoch >= deviceEpoch)
              {
                ulong epochAge = nowEpoch - deviceEpoch;
                if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                  ScanDetailManagerV3Support.Logger.Debug("Nowepoch - deviceEpoch: " + epochAge);
                value = epochAge.ToString();
                if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                  ScanDetailManagerV3Support.Logger.Debug("Nowepoch - deviceEpoch: " + value);
              }
              else
              {
                if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                  ScanDetailManagerV3Support.Logger.Debug("device epoch value is less than now epoch!! : " + scanDetailName + " Value: " + value);
                errorMessage = "201 SNMP value LastPartnerContact as epoch has less value than now epoch  " + scanDetailName + " value" + value;
                break;
              }
            }
          }
          else
          {
            if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
              ScanDetailManagerV3Support.Logger.Debug("Null or non numeric value forepoch!! : " + scanDetailName + " Value: " + value);
            errorMessage = "201 SNMP value LastPartnerContact as epoch has returned Null or non numeric  " + scanDetailName + " value" + value;
            break;
          }
        }
        // Only successful results take a slot, so cookedCount counts the scan details that
        // finished.
        if (string.IsNullOrEmpty(errorMessage))
        {
          T_Cooked tCooked = new T_Cooked();
          tCooked.ScanDetail = scanDetailName;
          tCooked.CookedData = value;
          tCookedArray[cookedCount++] = tCooked;
        }
        else
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error("Error occured while evaluating scandetail: " + scanDetailName);
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error(errorMessage);
          break;
        }
      }
      // With no error every slot is filled, because the loop only completes when no scan detail
      // failed. On failure Cooked is left unset and only the message is sent. The response holds
      // exactly one T_Data either way.
      tData.ErrorMessage = errorMessage;
      if (errorMessage == null)
        tData.Cooked = tCookedArray;
      return new DTOResponse(new T_Data[1]
      {
        tData
      });
    }

    /// <summary>
    /// Returns a table holding either "replacementValue" or "errorMsg". "$" takes the current value
    /// and "_" the previous one. "^" needs both and then delegates to calculateDelta. A missing
    /// current value gives a 201 error, and a missing previous value, as on a first run, gives a
    /// 202.
    /// </summary>
    private Hashtable evaluateRecipeVariable(GroupManagerV3Support groupManager, SnmpVariable snmpVar, string varName)
    {
      Hashtable result = new Hashtable(2);
      string currentValue = snmpVar.getCurrentValue();
      string previousValue = snmpVar.getPreviousValue();
      if (varName.StartsWith("$"))
      {
        if (currentValue == null)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error("201 Internal error, snmp variable not updated");
          result.Add("errorMsg", "201 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_017"));
        }
        else
          result.Add("replacementValue", currentValue);
      }
      else if (varName.StartsWith("_"))
      {
        if (previousValue == null)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error("202  Run-time warning. Task executed for first time ");
          result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005"));
        }
        else
          result.Add("replacementValue", previousValue);
      }
      else if (varName.StartsWith("^"))
      {
        if (currentValue == null)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error("201 Internal error, snmp variable not updated");
          result.Add("errorMsg", "201 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_017"));
        }
        else if (previousValue == null)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error("202  Run-time warning. Task executed for first time ");
          result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005"));
        }
        else
        {
          if (ScanDetailManagerV3Support.Logger.IsInfoEnabled)
            ScanDetailManagerV3Support.Logger.InfoFormat("evaluateRecipeVariable VariableName:{0} Datatype: {1}", snmpVar.getName(), snmpVar.getType());
          result = this.calculateDelta(snmpVar, groupManager);
        }
      }
      else
      {
        // "#" picks the larger of current and previous, compared as unsigned integers but returned
        // as the original text: "7" and "12" give "12". A bare "#" returns a table with neither
        // key, and any other prefix throws.
        if (varName.StartsWith("#"))
        {
          if (varName.Length > 1)
          {
            if (previousValue == null)
            {
              if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
                ScanDetailManagerV3Support.Logger.Error("202  Run-time warning. Task executed for first time ");
              result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005"));
            }
            else
            {
              ulong uCurrentValue = ulong.Parse(currentValue);
              ulong uPreviousValue = ulong.Parse(previousValue);
              string largerValue = null;
              if (uCurrentValue > uPreviousValue)
                largerValue = currentValue;
              else
                largerValue = previousValue;
              result.Add("replacementValue", largerValue);
            }
          }
          return result;
        }
        if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
          ScanDetailManagerV3Support.Logger.Error("evaluateRecipeVariable: Recipe variable must start with one of: '$', '_', '^', '#':" + varName);
        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_037", 2));
      }
      return result;
    }

    /// <summary>
    /// INT types are parsed as long and give the plain, possibly negative, difference; the
    /// unsigned types are parsed as ulong.
    /// </summary>
    private Hashtable calculateDelta(SnmpVariable var, GroupManagerV3Support manager)
    {
      // Types are matched by prefix, so INT8 through INT64 share the signed branch, and UINT8
      // through UINT64 share the unsigned one.
      Hashtable result = new Hashtable(2);
      string variableType = var.getType();
      if (ScanDetailManagerV3Support.Logger.IsInfoEnabled)
        ScanDetailManagerV3Support.Logger.InfoFormat("calculateDelta VariableName:{0} Datatype: {1}", var.getName(), variableType);
      if (variableType.StartsWith("INT"))
        result.Add("replacementValue", (long.Parse(var.getCurrentValue()) - long.Parse(var.getPreviousValue())).ToString());
      else if (variableType.StartsWith("UINT") || variableType.StartsWith("COUNTER32") || variableType.StartsWith("TIMETICKS") || variableType.StartsWith("COUNTER64"))
      {
        ulong currValue = ulong.Parse(var.getCurrentValue());
        ulong prevValue = ulong.Parse(var.getPreviousValue());
        // A drop in an unsigned value is reported as a device reset when the manager flags one,
        // and is otherwise treated as a counter wrap.
        if (currValue >= prevValue)
        {
          ulong deltaVal = currValue - prevValue;
          result.Add("replacementValue", deltaVal.ToString());
        }
        else if (manager.IsDeviceResetDetected)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error("203 Device has been rebooted.");
          result.Add("errorMsg", "203 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_006"));
        }
        else
        {
          // Maximum 1000, previous 990 and current 5 give 1000 - 990 + 5 = 15. Subtracting first
          // keeps the intermediate in range while previous does not exceed the maximum.
          ulong deltaVal = var.getUnitMaxSize() - prevValue + currValue;
          if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
            ScanDetailManagerV3Support.Logger.Debug("SNMP CounterWrap: uCurrentValue: " + currValue + " uPreviousValue:" + prevValue + " Result:" + deltaVal);
          result.Add("replacementValue", deltaVal.ToString());
        }
      }
      else
      {
        // Any type outside the signed and unsigned families gets a 102 error instead of a delta.
        if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
          ScanDetailManagerV3Support.Logger.Error("102 Cannot apply delta value recipe on non integer type for variable named: " + var.getName());
        result.Add("errorMsg", "102 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_016", var.getName()));
      }
      return result;
    }

    /// <summary>
    /// Writes each entry's name, recipe and type at debug level, then lets the entry print its own
    /// details.
    /// </summary>
    public void printValues()
    {
      foreach (SnmpScanDetail snmpScanDetail in this.scanDetailHash.Values)
      {
        if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
          ScanDetailManagerV3Support.Logger.Debug(snmpScanDetail.ScanDetailName + ": " + snmpScanDetail.Recipe + ",  " + snmpScanDetail.UnitType);
        snmpScanDetail.print();
      }
    }

    /// <summary>
    /// Returns the live table, so changes made through it affect later processRecipe calls.
    /// </summary>
    public Hashtable getScanDetailHash()
    {
      return this.scanDetailHash;
    }
  }
}
