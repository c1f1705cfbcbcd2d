using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.IsUpgradeAvailable: whether a version folder is newer than the loaded version.
    /// </summary>
    public class IsUpgradeAvailableHandler : RpcMethodHandlerBase
    {
        public IsUpgradeAvailableHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            var latest = Context.GetLatestVersion();
            return Result(latest != null && Context.CurrentVersion < latest);
        }
    }
}
