using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.GetLatestVersion: the highest version folder under the engine base path, or null.
    /// </summary>
    public class GetLatestVersionHandler : RpcMethodHandlerBase
    {
        public GetLatestVersionHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.GetLatestVersion()?.ToString());
        }
    }
}
