using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.GetRunningPolicyCount.
    /// </summary>
    public class GetRunningPolicyCountHandler : RpcMethodHandlerBase
    {
        public GetRunningPolicyCountHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.GetInstance().GetRunningPolicyCount());
        }
    }
}
