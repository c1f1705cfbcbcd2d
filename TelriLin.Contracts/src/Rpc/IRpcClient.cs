using System;

namespace TelriLin.Contracts.Rpc
{
    /// <summary>
    /// JSON-RPC client of one server.
    /// </summary>
    public interface IRpcClient : IDisposable
    {
        JsonRpc20Response Execute(object request);
    }
}
