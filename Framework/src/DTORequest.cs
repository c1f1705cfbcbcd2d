using System;
using System.Collections;
using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>
    /// One run of a task as the server sends it: the task id, its parameters (string values)
    /// and its thresholds keyed by the cooked value they watch.
    /// </summary>
    public class DTORequest
    {
        private readonly Hashtable _taskParameter;
        private readonly Dictionary<string, ThresholdParams> _thresholdParams;

        public int TaskID { get; private set; }

        public DTORequest(int taskId, Hashtable taskParameter, Dictionary<string, ThresholdParams> thresholdParams)
        {
            TaskID = taskId;
            _taskParameter = taskParameter ?? new Hashtable();
            _thresholdParams = thresholdParams ?? new Dictionary<string, ThresholdParams>();
        }

        public Hashtable getTaskParameter()
        {
            return _taskParameter;
        }

        /// <summary>
        /// Never null: a task without thresholds gives an empty list.
        /// </summary>
        public Dictionary<string, ThresholdParams> getThresholdParamList()
        {
            return _thresholdParams;
        }
    }

    /// <summary>
    /// A threshold of a task: whether the cooked value it belongs to is monitored.
    /// </summary>
    public class ThresholdParams
    {
        public bool Monitoringtypeon { get; set; }
    }
}
