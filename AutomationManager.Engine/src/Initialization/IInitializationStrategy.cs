namespace AutomationManager.Engine.Initialization
{
    using Common.Configuration;
    using Monitoring;
    using PolicyExecutionEngine;
    using PolicyExecutionEngine.DataProvider;

    internal interface IInitializationStrategy
    {
        IDataProvider InitializeDataProvider();
        IPolicyHandler InitializePolicyHandler(IResultsStore resultsStore);
    }

    internal interface IInitializationStrategyProvider
    {
        IInitializationStrategy Get(AutomationManagerConfiguration config);
    }
}
