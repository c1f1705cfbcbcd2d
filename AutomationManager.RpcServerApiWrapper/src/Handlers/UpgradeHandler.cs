using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.Upgrade: switches to the latest version folder when it is newer than the loaded one.
    /// </summary>
    public class UpgradeHandler : RpcMethodHandlerBase
    {
        public UpgradeHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.Upgrade());
        }
    }
}
