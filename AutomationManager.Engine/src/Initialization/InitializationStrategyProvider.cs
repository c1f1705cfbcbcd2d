namespace AutomationManager.Engine.Initialization
{
    using System;

    using AutomationManager.Engine.Common.Configuration;

    [Serializable]
    internal class InitializationStrategyProvider : IInitializationStrategyProvider
    {
        /// <summary>
        /// Only DravoVik and RMM are supported; any other execution type throws
        /// ArgumentOutOfRangeException, which Initialize reports as an initialization failure.
        /// </summary>
        public IInitializationStrategy Get(AutomationManagerConfiguration config)
        {
            switch (config.ExecutionType)
            {
                case ExecutionType.DravoVik: 
                    return new DravoVikInitializationStrategy(config);
                case ExecutionType.Rmm:
                    return new RmmInitializationStrategy(config);
                default:
                    throw new ArgumentOutOfRangeException("config.ExecutionType");
            }
        }
    }
}
