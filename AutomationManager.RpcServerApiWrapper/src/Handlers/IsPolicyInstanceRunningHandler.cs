using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.IsPolicyInstanceRunning: policyInstanceId.
    /// </summary>
    public class IsPolicyInstanceRunningHandler : RpcMethodHandlerBase
    {
        public IsPolicyInstanceRunningHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.GetInstance().IsPolicyInstanceRunning(PolicyInstanceId));
        }
    }
}
