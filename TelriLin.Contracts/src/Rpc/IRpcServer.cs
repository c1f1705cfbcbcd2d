using System;

namespace TelriLin.Contracts.Rpc
{
    /// <summary>
    /// JSON-RPC server: set up from a configuration, then started and stopped.
    /// </summary>
    public interface IRpcServer : IDisposable
    {
        void Init(RequestHandlerAgentConfiguration configuration);

        /// <summary>
        /// Like Init, with Negotiate authentication.
        /// </summary>
        void InitWithAuth(RequestHandlerAgentConfiguration configuration);

        void Start();

        void Stop();
    }
}
