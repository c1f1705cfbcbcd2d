/*
 * Default server settings: a fixed GUID, the pipe protocol with a pipe name, at most five calls,
 * and a five-minute sliding cache expiration.
 */
using System;
using TelriLin.Contracts.Common;

namespace TelriLin.Contracts.Rpc
{
    public class RequestHandlerAgentConfiguration
    {
        public Guid IId { get; set; } = new Guid("DAFAFC7E-174C-4D11-9381-7F615F80132F");
        public RpcProtocol Protocol { get; set; } = RpcProtocol.Pipes;
        public string Id { get; set; } = "\\pipe\\ValteMexMspRpcServerService";
        public int MaxCalls { get; set; } = 5;
        public int ResponseCacheSlidingExpiration { get; set; } = 5 * 60; // Seconds

        public string ModulesRootFolder { get; set; } = "..";

        public TriStateBoolean UnloadModuleAppDomainAfterEachRequest { get; set; } = TriStateBoolean.auto;

        /// <summary>
        /// Get-only, so callers add routes to this list instead of replacing it.
        /// </summary>
        public RpcServerRoutes Routes { get; } = new RpcServerRoutes();
    }
}
