using System;
using System.Collections;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.snmp.v3support.parser
{
  /// <summary>
  /// Collects scan-detail settings keyed by their first two dot-separated parts, then evaluates
  /// each recipe into cooked values for one task.
  /// </summary>
  public class ScanDetailManagerV3Support
  {
    private static AgentLog Logger;
    private Hashtable scanDetailHash = new Hashtable();

    static ScanDetailManagerV3Support() {
      // The logger is created under the non-V3 ScanDetailManager type, so this class writes under
      // that logger's name.
      AgentLog agentLog = new AgentLog(log4net.LogManager.GetLogger(typeof (dradaria.agent.module.snmp.parser.ScanDetailManager)), null, null);
      ScanDetailManagerV3Support.Logger = agentLog;
    }

    public ScanDetailManagerV3Support()
    {
    }

    /// <summary>
    /// Keys look like "Scandetail.&lt;id&gt;.&lt;field&gt;[.&lt;sub&gt;]"; a null key is ignored
    /// and any other prefix throws. A key with fewer than three parts throws an index error, and
    /// Map, MapValue and Regex need a fourth part.
    /// </summary>
    public void add(string pKey, string pValue)
    {
      string str = pKey;
      if (str == null)
        return;
      if (str.StartsWith("Scandetail"))
      {
        // "Scandetail.7.Recipe" gives the group key "Scandetail.7" and the field "Recipe"; every
        // field sharing a group key fills the same SnmpScanDetail.
        string[] strArray = str.Split('.');
        StringBuilder stringBuilder = new StringBuilder(strArray[0]);
        stringBuilder.Append(".").Append(strArray[1]);
        string key = stringBuilder.ToString();
        SnmpScanDetail snmpScanDetail = (SnmpScanDetail) this.scanDetailHash[key];
        if (snmpScanDetail == null)
        {
          snmpScanDetail = new SnmpScanDetail();
          this.scanDetailHash.Add(key, snmpScanDetail);
        }
        string strA = strArray[2];
        if ("Recipe".Equals(strA))
        {
          snmpScanDetail.Recipe = pValue;
        }
        else if ("ScandetailName".Equals(strA))
        {
          snmpScanDetail.ScanDetailName = pValue;
        }
        else if ("Type".Equals(strA))
        {
          snmpScanDetail.UnitType = pValue;
        }
        else if ("Map".Equals(strA) || "MapValue".Equals(strA))
        {
          snmpScanDetail.addMapping(strArray[2] + "." + strArray[3], pValue);
        }
        else
        {
          // Unknown field names are dropped silently once the group entry exists.
          if (!"Regex".Equals(strA))
            return;
          snmpScanDetail.addRegex(strArray[2] + "." + strArray[3], pValue);
        }
      }
      else
      {
        if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
          ScanDetailManagerV3Support.Logger.Error((object) (" Failed to decipher grammar, \"Scandetail\" expected instead of " + pKey));
        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_006", 2));
      }
    }

    public ArrayList getScanDetailList()
    {
      // The copy has no defined order because Hashtable values are unordered; processRecipe sorts
      // the keys itself.
      return new ArrayList((ICollection) this.scanDetailHash.Values);
    }

    /// <summary>
    /// Builds a single T_Data for the task. The first error stops the loop, and Cooked is then left
    /// unset, so the server gets either every value or only the error.
    /// </summary>
    public DTOResponse processRecipe(GroupManagerV3Support groupManager, string taskId)
    {
      DTOResponse dtoResponse = (DTOResponse) null;
      string errorMessage = (string) null;
      T_Data tData = new T_Data();
      // Throws if taskId is not an integer, before any detail is evaluated.
      tData.TaskID = new int?(int.Parse(taskId));
      tData.LocalScanTime = Utility.GetCurrentTimeString();
      // Sized for every detail; slots stay null only if a detail fails, and in that case the array
      // is not sent.
      T_Cooked[] tCookedArray = new T_Cooked[this.scanDetailHash.Count];
      int index1 = 0;
      ArrayList arrayList = new ArrayList((ICollection) this.scanDetailHash.Keys);
      // The keys sort as strings, so "Scandetail.10" comes before "Scandetail.2".
      arrayList.Sort();
      // Called before any delta is evaluated; calculateDelta later reads IsDeviceResetDetected
      // from the same manager.
      groupManager.hasRebooted();
      foreach (string index2 in arrayList)
      {
        SnmpScanDetail snmpScanDetail = (SnmpScanDetail) this.scanDetailHash[(object) index2];
        string scanDetailName = snmpScanDetail.ScanDetailName;
        if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
          ScanDetailManagerV3Support.Logger.Debug((object) ("Processing scan detail: " + scanDetailName + " for task: " + taskId));
        string recipe = snmpScanDetail.Recipe;
        string unitType = snmpScanDetail.UnitType;
        if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
          ScanDetailManagerV3Support.Logger.DebugFormat("Scandetailtype is [{0}]", (object) unitType);
        if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
          ScanDetailManagerV3Support.Logger.Debug((object) ("Preparing to parse recipe: " + recipe + " for task: " + taskId));
        // Tokens are split on single spaces. A token starting with $, _ or ^ names a variable
        // without its prefix, and every token equal to it is replaced by its value.
        string[] strArray = recipe.Split(' ');
        string index3;
        foreach (string str in strArray)
        {
          if (str.StartsWith("$") || str.StartsWith("_") || str.StartsWith("^"))
          {
            string pName = str.Substring(1);
            SnmpVariable snmpVar = groupManager.getSnmpVariable(pName);
            Hashtable recipeVariable = this.evaluateRecipeVariable(groupManager, snmpVar, str);
            errorMessage = (string) recipeVariable[(object) "errorMsg"];
            // This break only leaves the token loop; the error is checked after it, so the recipe
            // is not run.
            if (errorMessage != null)
              break;
            else
              index3 = (string) recipeVariable[(object) "replacementValue"];
            recipe = string.Join(" ", Array.ConvertAll(recipe.Split(' '), token => token == str ? index3 : token));
          }
        }
        string Data = (string) null;
        bool flag = false;
        if (string.IsNullOrEmpty(errorMessage))
        {
          Data = snmpScanDetail.processRecipe(recipe, unitType, out flag);
          // When flag is set, the result came from a mapping and the numeric type checks are
          // skipped.
          if (!flag)
          {
            switch (snmpScanDetail.UnitType)
            {
              case "PERCENT":
                long result1 = 0;
                if (!string.IsNullOrEmpty(Data) && long.TryParse(Data, out result1))
                {
                  // Percentages above 100 are capped at 100. Negative values pass through
                  // unchanged.
                  if (result1 > 100L)
                  {
                    Data = "100";
                    if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                    {
                      ScanDetailManagerV3Support.Logger.Debug((object) ("Task: " + taskId + " RecipeSentence: " + recipe + " Return value is: " + Data));
                      ScanDetailManagerV3Support.Logger.Debug((object) ("Task: " + taskId + " Recipe for percentage calculation returned a value greater than 100, resetting the value to 100 "));
                    }
                  }
                }
                else
                {
                  errorMessage = "201 Non numeric value returned by SNMP for " + scanDetailName;
                  if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
                    ScanDetailManagerV3Support.Logger.ErrorFormat("Non numeric value returned by SNMP for {0} ,Value={1}", (object) scanDetailName, (object) Data);
                }
                break;
              case "INT8":
              case "INT16":
              case "INT32":
              case "INT64":
                long result2 = 0;
                // An empty result passes the integer checks; only non-empty, non-numeric text is
                // an error.
                if (!string.IsNullOrEmpty(Data) && !long.TryParse(Data, out result2))
                {
                  errorMessage = "201 Non numeric value returned by SNMP for " + scanDetailName;
                  if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
                  {
                    ScanDetailManagerV3Support.Logger.ErrorFormat("Int64 Parse Non numeric value returned by SNMP for {0} ,Value={1}", (object) scanDetailName, (object) Data);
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
                ulong result3 = 0;
                if (!string.IsNullOrEmpty(Data) && !ulong.TryParse(Data, out result3))
                {
                  errorMessage = "201 Non numeric value returned by SNMP for " + scanDetailName;
                  if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
                  {
                    ScanDetailManagerV3Support.Logger.ErrorFormat("UInt64 Parse Non numeric value returned by SNMP for {0} ,Value={1}", (object) scanDetailName, (object) Data);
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
        // This only logs; an empty mapped value is still sent as cooked data.
        if (flag && string.IsNullOrEmpty(Data))
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.ErrorFormat("custom mapping has returned a null, PASSING NULL TO DATABASE, please check the mapping");
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.ErrorFormat("NULL MAPPING DETECTED the service might be working however it needs to be changed SNMP for {0} ,Value={1}", (object) scanDetailName, (object) Data);
        }
        // For these toner details a negative level is an error and ends the whole task.
        if (scanDetailName.Contains("SNMP20651_MAXCAPACIT") || scanDetailName.Contains("SNMP20651_LEVEL"))
        {
          if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
            ScanDetailManagerV3Support.Logger.Debug((object) ("Checking Printer Toner Service 20651 return values: " + scanDetailName + " for task: " + taskId));
          long result = 0;
          if (!string.IsNullOrEmpty(Data) && long.TryParse(Data, out result) && result < 0L)
          {
            if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
              ScanDetailManagerV3Support.Logger.Debug((object) ("Negative Value detected for Toner : " + scanDetailName + " Value: " + (object) result));
            errorMessage = "201 SNMP value for Printer Toner Level is negative - PrinterToner Levels might not be supported for this printer; please check with vendor " + scanDetailName + " value" + (object) result;
            break;
          }
        }
        // For this detail the value is an epoch in seconds and is turned into its age. Zero is
        // sent as 0. For example, now 1700000100 and device 1700000000 give 100.
        if (scanDetailName.Contains("SNMP241_9"))
        {
          if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
            ScanDetailManagerV3Support.Logger.Debug((object) ("Checking Netapp Service return values: " + scanDetailName + " for task: " + taskId));
          ulong result = 0;
          if (!string.IsNullOrEmpty(Data) && ulong.TryParse(Data, out result))
          {
            if (result == 0UL)
            {
              if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                ScanDetailManagerV3Support.Logger.Debug((object) ("Zero epoch!! : " + scanDetailName + " Value: " + (object) result));
              Data = result.ToString();
            }
            else
            {
              DateTime now = DateTime.Now;
              // Seconds since the Unix epoch in UTC, rounded by Convert.ToUInt64.
              ulong num1 = Convert.ToUInt64((now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
              if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                ScanDetailManagerV3Support.Logger.Debug((object) ("Nowepoch: " + (object) num1));
              ulong num2 = result;
              if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                ScanDetailManagerV3Support.Logger.Debug((object) ("deviceEpoch: " + (object) num2));
              // A device epoch later than now would underflow the unsigned subtraction, so it is
              // reported as an error.
              if (num1 >= num2)
              {
                ulong num3 = num1 - num2;
                if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                  ScanDetailManagerV3Support.Logger.Debug((object) ("Nowepoch - deviceEpoch: " + (object) num3));
                Data = num3.ToString();
                if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                  ScanDetailManagerV3Support.Logger.Debug((object) ("Nowepoch - deviceEpoch: " + Data));
              }
              else
              {
                if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
                  ScanDetailManagerV3Support.Logger.Debug((object) ("device epoch value is less than now epoch!! : " + scanDetailName + " Value: " + Data));
                errorMessage = "201 SNMP value LastPartnerContact as epoch has less value than now epoch  " + scanDetailName + " value" + Data;
                break;
              }
            }
          }
          else
          {
            if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
              ScanDetailManagerV3Support.Logger.Debug((object) ("Null or non numeric value forepoch!! : " + scanDetailName + " Value: " + Data));
            errorMessage = "201 SNMP value LastPartnerContact as epoch has returned Null or non numeric  " + scanDetailName + " value" + Data;
            break;
          }
        }
        // A failure logs and breaks here too, leaving any earlier cooked values unsent.
        if (string.IsNullOrEmpty(errorMessage))
        {
          T_Cooked tCooked = new T_Cooked();
          tCooked.ScanDetail = scanDetailName;
          tCooked.CookedData = Data;
          tCookedArray[index1++] = tCooked;
        }
        else
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error((object) ("Error occured while evaluating scandetail: " + scanDetailName));
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error((object) errorMessage);
          break;
        }
      }
      tData.ErrorMessage = errorMessage;
      if (errorMessage == null)
        tData.Cooked = tCookedArray;
      dtoResponse = new DTOResponse(new T_Data[1]
      {
        tData
      });
      return dtoResponse;
    }

    /// <summary>
    /// Returns a table with either "replacementValue" or "errorMsg". The $ prefix gives the current
    /// value, _ the previous value and ^ the delta; the 202 code marks a first run with no previous
    /// value.
    /// </summary>
    private Hashtable evaluateRecipeVariable(GroupManagerV3Support groupManager, SnmpVariable snmpVar, string varName)
    {
      Hashtable hashtable = new Hashtable(2);
      string currentValue = snmpVar.getCurrentValue();
      string previousValue = snmpVar.getPreviousValue();
      if (varName.StartsWith("$"))
      {
        if (currentValue == null)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error((object) "201 Internal error, snmp variable not updated");
          hashtable.Add((object) "errorMsg", (object) ("201 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_017")));
        }
        else
          hashtable.Add((object) "replacementValue", (object) currentValue);
      }
      else if (varName.StartsWith("_"))
      {
        if (previousValue == null)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error((object) "202  Run-time warning. Task executed for first time ");
          hashtable.Add((object) "errorMsg", (object) ("202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005")));
        }
        else
          hashtable.Add((object) "replacementValue", (object) previousValue);
      }
      else if (varName.StartsWith("^"))
      {
        if (currentValue == null)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error((object) "201 Internal error, snmp variable not updated");
          hashtable.Add((object) "errorMsg", (object) ("201 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_017")));
        }
        else if (previousValue == null)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error((object) "202  Run-time warning. Task executed for first time ");
          hashtable.Add((object) "errorMsg", (object) ("202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005")));
        }
        else
        {
          if (ScanDetailManagerV3Support.Logger.IsInfoEnabled)
            ScanDetailManagerV3Support.Logger.InfoFormat("evaluateRecipeVariable VariableName:{0} Datatype: {1}", (object) snmpVar.getName(), (object) snmpVar.getType());
          hashtable = this.calculateDelta(snmpVar, groupManager);
        }
      }
      else
      {
        // A # token is never passed in by processRecipe, which only forwards $, _ and ^. A lone
        // "#" returns an empty table.
        if (varName.StartsWith("#"))
        {
          if (varName.Length > 1)
          {
            if (previousValue == null)
            {
              if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
                ScanDetailManagerV3Support.Logger.Error((object) "202  Run-time warning. Task executed for first time ");
              hashtable.Add((object) "errorMsg", (object) ("202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005")));
            }
            else
            {
              // Both values must parse as ulong, otherwise this throws; the larger of the two is
              // used.
              ulong uCurrentValue = ulong.Parse(currentValue);
              ulong uPreviousValue = ulong.Parse(previousValue);
              string str = (string) null;
              if (uCurrentValue > uPreviousValue)
                str = currentValue;
              else
                str = previousValue;
              hashtable.Add((object) "replacementValue", (object) str);
            }
          }
          return hashtable;
        }
        if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
          ScanDetailManagerV3Support.Logger.Error((object) ("evaluateRecipeVariable: Recipe variable must start with one of: '$', '_', '^', '#':" + varName));
        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_037", 2));
      }
      return hashtable;
    }

    /// <summary>
    /// INT types are parsed as long and give the plain, possibly negative, difference; the
    /// unsigned types are parsed as ulong.
    /// </summary>
    private Hashtable calculateDelta(SnmpVariable var, GroupManagerV3Support manager)
    {
      Hashtable hashtable = new Hashtable(2);
      string str1 = var.getType();
      if (ScanDetailManagerV3Support.Logger.IsInfoEnabled)
        ScanDetailManagerV3Support.Logger.InfoFormat("calculateDelta VariableName:{0} Datatype: {1}", (object) var.getName(), (object) str1);
      if (str1.StartsWith("INT"))
        hashtable.Add((object) "replacementValue", (object) (long.Parse(var.getCurrentValue()) - long.Parse(var.getPreviousValue())).ToString());
      else if (str1.StartsWith("UINT") || str1.StartsWith("COUNTER32") || str1.StartsWith("TIMETICKS") || str1.StartsWith("COUNTER64"))
      {
        ulong num1 = ulong.Parse(var.getCurrentValue());
        ulong num2 = ulong.Parse(var.getPreviousValue());
        // A drop in value is treated as a device reset when the manager flagged one, and as a
        // counter wrap otherwise.
        if (num1 >= num2)
        {
          ulong num3 = num1 - num2;
          hashtable.Add((object) "replacementValue", (object) num3.ToString());
        }
        else if (manager.IsDeviceResetDetected)
        {
          if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
            ScanDetailManagerV3Support.Logger.Error((object) "203 Device has been rebooted.");
          hashtable.Add((object) "errorMsg", (object) ("203 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_006")));
        }
        else
        {
          // Wrap delta = max - previous + current. For example, with a max of 4294967295, previous
          // 4294967290 and current 5, the result is 10. This is one short of true modular
          // arithmetic unless the max already allows for that.
          ulong num3 = var.getUnitMaxSize() - num2 + num1;
          if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
            ScanDetailManagerV3Support.Logger.Debug((object) ("SNMP CounterWrap: uCurrentValue: " + (object) num1 + " uPreviousValue:" + (object) num2 + " Result:" + (object) num3));
          hashtable.Add((object) "replacementValue", (object) num3.ToString());
        }
      }
      else
      {
        if (ScanDetailManagerV3Support.Logger.IsErrorEnabled)
          ScanDetailManagerV3Support.Logger.Error((object) ("102 Cannot apply delta value recipe on non integer type for variable named: " + var.getName()));
        hashtable.Add((object) "errorMsg", (object) ("102 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_016", var.getName())));
      }
      return hashtable;
    }

    public void printValues()
    {
      foreach (SnmpScanDetail snmpScanDetail in (IEnumerable) this.scanDetailHash.Values)
      {
        if (ScanDetailManagerV3Support.Logger.IsDebugEnabled)
          ScanDetailManagerV3Support.Logger.Debug((object) (snmpScanDetail.ScanDetailName + ": " + snmpScanDetail.Recipe + ",  " + snmpScanDetail.UnitType));
        snmpScanDetail.print();
      }
    }

    public Hashtable getScanDetailHash()
    {
      return this.scanDetailHash;
    }
  }
}
