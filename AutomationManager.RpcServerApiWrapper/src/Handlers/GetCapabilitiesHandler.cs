using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.GetCapabilities: the engine version and the methods served.
    /// </summary>
    public class GetCapabilitiesHandler : RpcMethodHandlerBase
    {
        public GetCapabilitiesHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(new { Version = Context.CurrentVersion.ToString(), Methods = RpcServerApiWrapper.MethodNames });
        }
    }
}
