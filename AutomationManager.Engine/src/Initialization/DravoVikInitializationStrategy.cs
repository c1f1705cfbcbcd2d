/*
 * Sets up DravoVik execution. The data provider is taken from the configuration when one is
 * already set there, and is otherwise built from the config string. The policy handler gets the
 * shared default job limit.
 */
namespace AutomationManager.Engine.Initialization
{
    using Common.Configuration;
    using Monitoring;
    using PolicyExecutionEngine;
    using PolicyExecutionEngine.DataProvider;

    internal class DravoVikInitializationStrategy : BaseInitializationStrategy
    {
        public DravoVikInitializationStrategy(AutomationManagerConfiguration config)
            : base(config)
        {
        }

        public override IDataProvider InitializeDataProvider()
        {
            // The proxy's Initialize stores a provider on the config whenever the config string is
            // non-empty, so returning it here keeps a single provider instead of parsing the
            // string twice.
            if (Config.DataProvider != null) return Config.DataProvider;

            DravoVikConfiguration dravoVikConfiguration = new DravoVikConfiguration();
            // With the proxy's Initialize, this is reached only when the config string was null or
            // empty, unless the caller preset no provider.
            dravoVikConfiguration.Initialize(Config.ConfigString);
            return new DravoVikDataProvider(dravoVikConfiguration);
        }

        public override IPolicyHandler InitializePolicyHandler(IResultsStore resultsStore)
        {
            return new PolicyHandler(resultsStore)
                {
                    MaxConcurrentJobs = ConcurrentJobsDefaultLimit
                };
        }
    }
}
