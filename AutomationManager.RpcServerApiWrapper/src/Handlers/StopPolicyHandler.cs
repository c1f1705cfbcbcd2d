using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.StopPolicy: policyInstanceId.
    /// </summary>
    public class StopPolicyHandler : RpcMethodHandlerBase
    {
        public StopPolicyHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.GetInstance().Stop(PolicyInstanceId));
        }
    }
}
