/*
 * Sets up RMM execution. No data provider is used: the proxy registers the null returned here, and
 * the policy handler is built just as for DravoVik.
 */
namespace AutomationManager.Engine.Initialization
{
    using Common.Configuration;
    using Monitoring;
    using PolicyExecutionEngine;
    using PolicyExecutionEngine.DataProvider;

    internal class RmmInitializationStrategy : BaseInitializationStrategy
    {
        public RmmInitializationStrategy(AutomationManagerConfiguration config)
            : base(config)
        {
        }

        public override IDataProvider InitializeDataProvider()
        {
            // The proxy passes this null to DataProviderRegistrar and logs it as "<null>"; the RMM
            // script runner path does not take a data provider.
            return null;
        }

        public override IPolicyHandler InitializePolicyHandler(IResultsStore resultsStore)
        {
            // Same handler and job limit as DravoVik; only the data provider differs.
            return new PolicyHandler(resultsStore)
            {
                MaxConcurrentJobs = ConcurrentJobsDefaultLimit
            };
        }
    }
}
