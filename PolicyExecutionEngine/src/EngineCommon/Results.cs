using System;

namespace AutomationManager.Engine.Common.Results
{
    /// <summary>
    /// Result codes of the engine's responses; AMX reads them as AutomationManagerResponseCodes.
    /// </summary>
    public static class ResultCodes
    {
        public const int OK = 0;
        public const int Error = 1;
        public const int PolicyNotFound = 2;
        public const int InitializeFailed = 3;
        public const int InstalledPowerShellVersionIsLow = 4;
    }

    public static class ExecutionStatus
    {
        /// <summary>
        /// Same value as PolicyExecutionEngine.PolicyStatus.Unknown.
        /// </summary>
        public const int Unknown = 0;
    }

    [Serializable]
    public class AutomationManagerResponse
    {
        public int ResultCode { get; set; }

        public static AutomationManagerResponse Successful => new AutomationManagerResponse { ResultCode = ResultCodes.OK };

        public static AutomationManagerResponse Failed(int resultCode) => new AutomationManagerResponse { ResultCode = resultCode };
    }

    [Serializable]
    public class PolicyRunningStatusResponse : AutomationManagerResponse
    {
        public bool IsRunning { get; set; }
        public string StartTime { get; set; }
        public int PolicyStatus { get; set; }
    }

    [Serializable]
    public class ExecutePolicyResponse : AutomationManagerResponse
    {
        public Guid PolicyInstanceId { get; set; }
        public int ExitCode { get; set; }
        public string Results { get; set; }
        public string ErrorOutput { get; set; }
    }

    [Serializable]
    public class PolicyInstanceLogResponse : AutomationManagerResponse
    {
        public string Log { get; set; }
    }

    [Serializable]
    public class PolicyInstanceStatusResponse : AutomationManagerResponse
    {
        public int Status { get; set; }
    }

    [Serializable]
    public class PolicyCountResponse : AutomationManagerResponse
    {
        public int RunningPolicyCount { get; set; }
    }
}
