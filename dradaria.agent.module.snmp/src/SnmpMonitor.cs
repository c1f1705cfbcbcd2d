using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.snmp.v3support;
using dradaria.agent.module.snmp.v3support.parser;

namespace dradaria.agent.module.snmp
{
    /// <summary>
    /// The SNMP monitoring task of the agent. Each run hands the task parameters to
    /// SnmpConfigV3Support (Keys.*), to the task's GroupManagerV3Support ("Variable.*", "Index*")
    /// and to ScanDetailManagerV3Support ("Scandetail.*"), reads the device and returns the cooked
    /// values. The group of each task id is kept between runs for deltas and reboot detection.
    /// </summary>
    public class SnmpMonitor : NBaseModule
    {
        private readonly Dictionary<int, GroupManagerV3Support> groups = new Dictionary<int, GroupManagerV3Support>();

        public SnmpMonitor()
        {
            moduleName = "SnmpMonitoringModule.dll";
        }

        public override DTOResponse Execute(DTORequest request)
        {
            string taskId = request.TaskID.ToString();
            GroupManagerV3Support group;
            lock (groups)
            {
                if (!groups.TryGetValue(request.TaskID, out group))
                    groups[request.TaskID] = group = new GroupManagerV3Support();
            }
            lock (group)
            {
                try
                {
                    SnmpConfigV3Support cfg = new SnmpConfigV3Support();
                    ScanDetailManagerV3Support scanDetails = new ScanDetailManagerV3Support();
                    foreach (DictionaryEntry param in request.getTaskParameter())
                    {
                        string key = (string)param.Key;
                        string value = (string)param.Value;
                        if (key.StartsWith("Scandetail"))
                            scanDetails.add(key, value);
                        else if (!group.add(key, value))
                            cfg.add(key, value);
                    }
                    string validationError = cfg.getValidationError();
                    if (validationError != null)
                        return ErrorResponse(taskId, CustomSnmpError.INVALID_PARAM + validationError);
                    group.update(new SnmpClientV3Support(cfg));
                    return scanDetails.processRecipe(group, taskId);
                }
                catch (Exception e) when (e is InvalidParameterException || e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("Task {0}: invalid parameter: {1}", taskId, e);
                    return ErrorResponse(taskId, e.Message.StartsWith(CustomSnmpError.INVALID_PARAM) ? e.Message : CustomSnmpError.INVALID_PARAM + e.Message);
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("Task {0}: SNMP failed: {1}", taskId, e);
                    return ErrorResponse(taskId, "201 " + e.Message);
                }
            }
        }

        private static DTOResponse ErrorResponse(string taskId, string message)
        {
            T_Data data = new T_Data();
            data.TaskID = int.Parse(taskId);
            data.LocalScanTime = Utility.GetCurrentTimeString();
            data.ErrorMessage = message;
            return new DTOResponse(new T_Data[] { data });
        }
    }
}
