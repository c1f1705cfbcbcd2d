using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.GetPolicyInstanceLog: policyInstanceId.
    /// </summary>
    public class GetPolicyInstanceLogHandler : RpcMethodHandlerBase
    {
        public GetPolicyInstanceLogHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.GetInstance().GetPolicyInstanceLog(PolicyInstanceId));
        }
    }
}
