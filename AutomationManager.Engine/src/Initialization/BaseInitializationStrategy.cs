/*
 * Shared base for the setup strategies chosen by execution type: it keeps the configuration and
 * sets a default concurrent-job limit of 40, which each subclass applies when it builds the policy
 * handler.
 */
namespace AutomationManager.Engine.Initialization
{
    using Common.Configuration;
    using Monitoring;
    using PolicyExecutionEngine;
    using PolicyExecutionEngine.DataProvider;

    internal abstract class BaseInitializationStrategy : IInitializationStrategy
    {
        protected BaseInitializationStrategy(AutomationManagerConfiguration config)
        {
            Config = config;
            ConcurrentJobsDefaultLimit = 40;
        }

        protected AutomationManagerConfiguration Config { get; set; }
        /// <summary>
        /// Both strategies copy this into PolicyHandler.MaxConcurrentJobs, so a change here changes
        /// the job limit for DravoVik and RMM alike.
        /// </summary>
        protected int ConcurrentJobsDefaultLimit { get; set; }

        public abstract IDataProvider InitializeDataProvider();
        public abstract IPolicyHandler InitializePolicyHandler(IResultsStore resultsStore);
    }
}
