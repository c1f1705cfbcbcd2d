using System;
using PolicyExecutor;

namespace AutomationManager.Engine.Monitoring
{
    public interface IPolicyHandler : IDisposable
    {
        int MaxConcurrentJobs { get; set; }
        void Shutdown();
        void StopPolicy(Guid policyInstanceId);
        void EnqueuePolicy(Policy policy);
    }
}
