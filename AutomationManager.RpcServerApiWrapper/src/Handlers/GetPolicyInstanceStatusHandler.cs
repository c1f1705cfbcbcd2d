using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.GetPolicyInstanceStatus: policyInstanceId.
    /// </summary>
    public class GetPolicyInstanceStatusHandler : RpcMethodHandlerBase
    {
        public GetPolicyInstanceStatusHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.GetInstance().GetPolicyInstanceStatus(PolicyInstanceId));
        }
    }
}
