using System;
using AutomationManager.Common.Models;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Common.Execution;
using AutomationManager.Engine.Common.Results;
using AutomationManager.Engine.Security;

namespace AutomationManager.Engine.Instances
{
    internal interface IInstanceProvider
    {
        IAutomationManagerInstance Create(ICertificateValidator certificateValidator, NormalizedVersion version, string customVersionPath = null);
        IAutomationManagerInstance Create(NormalizedVersion version, string customVersionPath);
        IAutomationManagerInstance Create(NormalizedVersion version);
    }

    /// <summary>
    /// One engine version loaded in its own AppDomain.
    /// </summary>
    internal interface IAutomationManagerInstance
    {
        NormalizedVersion Version { get; }
        AutomationManagerResponse Initialize(AutomationManagerConfiguration configuration);
        AutomationManagerResponse Shutdown();
        PolicyRunningStatusResponse IsPolicyInstanceRunning(Guid instanceId);
        ExecutePolicyResponse ExecutePolicy(AutomationPolicyParameters policyParameters);
        AutomationManagerResponse Stop(Guid instanceId);
        PolicyInstanceLogResponse GetPolicyInstanceLog(Guid instanceId);
        PolicyInstanceStatusResponse GetPolicyInstanceStatus(Guid instanceId);
        PolicyCountResponse GetRunningPolicyCount();
        void Unload();
        void UnloadWithoutDeletingFiles();
    }
}
