/*
 * Defines a handler contract that takes no arguments and returns one JSON-RPC 2.0 response.
 */
using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    public interface IRpcMethodHandler
    {
        JsonRpc20Response Handle();
    }
}
