/*
 * Holds the JSON-RPC method names as string constants, each carrying the "AM." prefix, so every
 * reference to a method spells its name the same way.
 */
namespace AutomationManager.RpcServerApiWrapper
{
    /// <summary>
    /// Because these are const, their values are copied into each referencing assembly at compile
    /// time, so changing a name requires rebuilding those callers too.
    /// </summary>
    public static class RpcMethodName
    {
        public const string Ping = "AM.Ping";
        public const string Initialize = "AM.Initialize";
        public const string GetCapabilities = "AM.GetCapabilities";
        public const string UpdateConfiguration = "AM.UpdateConfiguration";
        public const string Shutdown = "AM.Shutdown";
        public const string IsPolicyInstanceRunning = "AM.IsPolicyInstanceRunning";
        public const string ExecutePolicy = "AM.ExecutePolicy";
        public const string StopPolicy = "AM.StopPolicy";
        public const string GetPolicyInstanceLog = "AM.GetPolicyInstanceLog";
        public const string GetPolicyInstanceStatus = "AM.GetPolicyInstanceStatus";
        public const string GetRunningPolicyCount = "AM.GetRunningPolicyCount";
        public const string IsUpgradeAvailable = "AM.IsUpgradeAvailable";
        public const string Upgrade = "AM.Upgrade";
        public const string GetLatestVersion = "AM.GetLatestVersion";
    }
}
