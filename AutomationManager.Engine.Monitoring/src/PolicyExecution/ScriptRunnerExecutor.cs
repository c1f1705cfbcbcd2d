using System;
using System.Xml.Linq;
using AutomationManager.Engine.Common.Execution;
using AutomationManager.Engine.Common.Results;
using PolicyExecutionEngine;
using PolicyExecutionEngine.PolicyExecutor;
using PolicyExecutor;

namespace AutomationManager.Engine.Monitoring.PolicyExecution
{
    /// <summary>
    /// Runs a sent policy at once for RMM. Results is the standard output; TaskOutput is
    /// &lt;TaskOutput&gt;&lt;ExitCode/&gt;&lt;ErrorOutput/&gt;&lt;/TaskOutput&gt;.
    /// The credential is not used: runs take the engine's own account.
    /// </summary>
    public class ScriptRunnerExecutor
    {
        private const string MODULE = "ScriptRunnerExecutor";
        private readonly IResultsStore _resultsStore;
        private readonly PolicyInformation _policyInformation;

        public ScriptRunnerExecutor(IResultsStore resultsStore, PolicyInformation policyInformation, Credential credential)
        {
            _resultsStore = resultsStore;
            _policyInformation = policyInformation;
        }

        public string Results { get; private set; }

        public string TaskOutput { get; private set; }

        /// <summary>
        /// ResultCodes.OK when the script ran, whatever its exit code; ResultCodes.Error otherwise,
        /// with the reason as ErrorOutput and exit code -1.
        /// </summary>
        public int Perform()
        {
            var instanceId = _policyInformation.InstanceId;
            _resultsStore.AddPolicy(instanceId);
            try
            {
                var result = PolicyScript.RunAndRecord(_resultsStore, instanceId, PolicyScript.FromXml(_policyInformation.Xml), _policyInformation.Parameters);
                SetOutput(result.Output, result.ExitCode, result.ErrorOutput);
                return ResultCodes.OK;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, MODULE);
                _resultsStore.SetStatus(instanceId, PolicyStatus.Success);
                SetOutput(string.Empty, -1, ex.Message);
                return ResultCodes.Error;
            }
        }

        private void SetOutput(string results, int exitCode, string errorOutput)
        {
            Results = results;
            TaskOutput = new XElement("TaskOutput", new XElement("ExitCode", exitCode), new XElement("ErrorOutput", errorOutput)).ToString();
        }
    }
}
