using System;
using System.Configuration;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's appliance settings, read once from the program's app.config appSettings
    /// (keys named after the properties); a missing key keeps the default.
    /// </summary>
    public class ApplianceConfig
    {
        public enum AgentDeployType
        {
            ONSITE,
            HOSTED
        }

        public static readonly ApplianceConfig Instance = new ApplianceConfig();

        public AgentDeployType DeployType { get; set; }
        /// <summary>
        /// true: SNMP v1/v2 goes through the ValteMex client.
        /// </summary>
        public bool EnableValtemexV1V2 { get; set; }
        public int PatchSuppressionTimeoutMinutes { get; set; }
        public bool PatchOnlyUseWSUS { get; set; }
        /// <summary>
        /// How many remote-control tunnels may be open at once.
        /// </summary>
        public int SOLIDERMaxThreads { get; set; }

        private ApplianceConfig()
        {
            DeployType = (AgentDeployType)Enum.Parse(typeof(AgentDeployType), Setting("DeployType", "ONSITE"), true);
            EnableValtemexV1V2 = bool.Parse(Setting("EnableValtemexV1V2", "true"));
            PatchSuppressionTimeoutMinutes = int.Parse(Setting("PatchSuppressionTimeoutMinutes", "60"));
            PatchOnlyUseWSUS = bool.Parse(Setting("PatchOnlyUseWSUS", "false"));
            SOLIDERMaxThreads = int.Parse(Setting("SOLIDERMaxThreads", "5"));
        }

        private static string Setting(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}
