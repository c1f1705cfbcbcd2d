using System;
using System.IO;

namespace AutomationManager.Common.Helpers
{
    /// <summary>
    /// Folders of the Automation Manager. The data folder lies under the common application data
    /// folder unless the environment variable AUTOMATIONMANAGER_DATA names another.
    /// </summary>
    public static class PathHelper
    {
        public static string AutomationManagerProgramDataPath =>
            Environment.GetEnvironmentVariable("AUTOMATIONMANAGER_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Branovik", "AutomationManager");

        public static string AutomationManagerProgramDataLogsPath => Path.Combine(AutomationManagerProgramDataPath, "Logs");

        /// <summary>
        /// Each engine version lives in a sub-folder named after the version.
        /// </summary>
        public static string AutomationManagerEngineBasePath => Path.Combine(AutomationManagerProgramDataPath, "Engine");
    }
}
