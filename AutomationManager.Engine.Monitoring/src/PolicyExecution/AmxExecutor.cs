using System;
using PolicyExecutionEngine;
using PolicyExecutionEngine.DataProvider;
using PolicyExecutionEngine.PolicyExecutor;
using PolicyExecutor;

namespace AutomationManager.Engine.Monitoring.PolicyExecution
{
    /// <summary>
    /// Runs a policy for AMX at once and under the caller's instance id. Without a data provider
    /// it reaches the policy server named by the run's configuration data.
    /// </summary>
    public class AmxExecutor
    {
        private const string MODULE = "AmxExecutor";
        private readonly PolicyInformation _policyInformation;
        private readonly IResultsStore _resultsStore;
        private readonly IDataProvider _dataProvider;

        public AmxExecutor(PolicyInformation policyInformation, IResultsStore resultsStore, IDataProvider dataProvider)
        {
            _policyInformation = policyInformation;
            _resultsStore = resultsStore;
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// The script's exit code, or -1 when the policy could not be had or run; the reason is in
        /// the run's log.
        /// </summary>
        public int Perform()
        {
            var instanceId = _policyInformation.InstanceId;
            _resultsStore.AddPolicy(instanceId);
            try
            {
                var dataProvider = _dataProvider ?? DataProviderRegistrar.Current;
                if (dataProvider == null)
                {
                    var configuration = new DravoVikConfiguration();
                    configuration.Initialize(_policyInformation.ConfigurationData);
                    dataProvider = new DravoVikDataProvider(configuration);
                }

                var script = PolicyScript.FromXml(dataProvider.GetPolicy(_policyInformation.Id));
                return PolicyScript.RunAndRecord(_resultsStore, instanceId, script, _policyInformation.Parameters).ExitCode;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, MODULE);
                _resultsStore.AppendResults(instanceId, $"Policy {_policyInformation.Id} failed: {ex.Message}");
                _resultsStore.SetStatus(instanceId, PolicyStatus.Success);
                return -1;
            }
        }
    }
}
