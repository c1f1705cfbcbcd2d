using System.IO;
using System.Xml.Serialization;
using AutomationManager.Common.Helpers;

namespace AutomationManager.Common.Models
{
    /// <summary>
    /// Writes upgrade.config, which the agent service reads on start to find the engine version
    /// it deployed last.
    /// </summary>
    public class UpgradeConfigManager
    {
        private static string UpgradeConfigPath => Path.Combine(PathHelper.AutomationManagerProgramDataPath, "upgrade.config");

        public void SaveVersion(string version)
        {
            Directory.CreateDirectory(PathHelper.AutomationManagerProgramDataPath);
            using (var stream = new FileStream(UpgradeConfigPath, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(UpdateCheckInfo)).Serialize(stream, new UpdateCheckInfo { LastAmVersion = version });
            }
        }
    }
}
