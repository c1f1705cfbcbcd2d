using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.UpdateConfiguration: configString; initializes the loaded engine again with it.
    /// </summary>
    public class UpdateConfigurationHandler : RpcMethodHandlerBase
    {
        public UpdateConfigurationHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            return Result(Context.UpdateConfiguration(GetRequiredParam("configString")));
        }
    }
}
