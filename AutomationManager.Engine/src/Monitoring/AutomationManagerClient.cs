using System;
using System.IO;
using AutomationManager.Common.Helpers;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Common.Execution;
using AutomationManager.Engine.Common.Results;
using AutomationManager.Engine.Instances;
using AutomationManager.Logging;

namespace AutomationManager.Engine.Monitoring
{
    /// <summary>
    /// Runs an engine instance inside the calling process. Initialize loads the engine of the
    /// configuration's StartupVersion from the engine base folder, or from the caller's own folder
    /// when that version is not installed. No call throws: without an engine every query answers
    /// PolicyNotFound.
    /// </summary>
    public class AutomationManagerClient
    {
        private readonly Log _log = new Log("AutomationManagerClient");
        private IAutomationManagerInstance _instance;

        public AutomationManagerResponse Initialize(AutomationManagerConfiguration configuration)
        {
            try
            {
                if (_instance == null)
                {
                    var versionPath = Path.Combine(PathHelper.AutomationManagerEngineBasePath, configuration.StartupVersion.ToString());
                    _instance = new InstanceProvider().Create(configuration.StartupVersion, Directory.Exists(versionPath) ? null : AppDomain.CurrentDomain.BaseDirectory);
                }
                return _instance.Initialize(configuration);
            }
            catch (Exception ex)
            {
                _log.Error("Loading the engine failed", ex);
                return AutomationManagerResponse.Failed(ResultCodes.InitializeFailed);
            }
        }

        public ExecutePolicyResponse ExecutePolicy(AutomationPolicyParameters policyParameters) =>
            Call(() => _instance.ExecutePolicy(policyParameters));

        public PolicyRunningStatusResponse IsPolicyInstanceRunning(Guid policyInstanceId) =>
            Call(() => _instance.IsPolicyInstanceRunning(policyInstanceId));

        public PolicyInstanceStatusResponse GetPolicyInstanceStatus(Guid policyInstanceId) =>
            Call(() => _instance.GetPolicyInstanceStatus(policyInstanceId));

        public PolicyInstanceLogResponse GetPolicyInstanceLog(Guid policyInstanceId) =>
            Call(() => _instance.GetPolicyInstanceLog(policyInstanceId));

        private T Call<T>(Func<T> call) where T : AutomationManagerResponse, new()
        {
            if (_instance == null)
                return new T { ResultCode = ResultCodes.PolicyNotFound };
            try
            {
                return call();
            }
            catch (Exception ex)
            {
                _log.Error("Engine call failed", ex);
                return new T { ResultCode = ResultCodes.Error };
            }
        }
    }
}
