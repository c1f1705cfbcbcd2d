using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.Shutdown: stops the running policies and unloads the engine.
    /// </summary>
    public class ShutdownHandler : RpcMethodHandlerBase
    {
        public ShutdownHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.Shutdown());
        }
    }
}
