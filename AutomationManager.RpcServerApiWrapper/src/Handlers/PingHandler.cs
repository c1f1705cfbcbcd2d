using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.Ping: answers "OK".
    /// </summary>
    public class PingHandler : RpcMethodHandlerBase
    {
        public PingHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result("OK");
        }
    }
}
