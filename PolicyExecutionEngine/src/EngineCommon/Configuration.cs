using System;
using AutomationManager.Common.Models;
using PolicyExecutionEngine.DataProvider;

namespace AutomationManager.Engine.Common.Configuration
{
    public enum ExecutionType
    {
        DravoVik,
        Rmm,
        Integration
    }

    /// <summary>
    /// Settings handed to an engine instance; crosses into the engine's AppDomain by value.
    /// </summary>
    [Serializable]
    public class AutomationManagerConfiguration
    {
        public NormalizedVersion StartupVersion { get; set; }

        /// <summary>
        /// Base64 of "client|username|base64 password|domain|service|urlsegment".
        /// </summary>
        public string ConfigString { get; set; }

        public ExecutionType ExecutionType { get; set; }
        public string LogFilePath { get; set; }
        public bool SeparateInstallerDisabled { get; set; }
        public bool IsAmxInitialization { get; set; }

        /// <summary>
        /// Set inside the engine's AppDomain only, so it is not carried across.
        /// </summary>
        [field: NonSerialized]
        public IDataProvider DataProvider { get; set; }
    }
}
