using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using AutomationManager.Logging;
using AutomationManager.RpcServerApiWrapper.Handlers;
using Newtonsoft.Json;
using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper
{
    /// <summary>
    /// The module that the agent service's RPC server loads into its own AppDomain: it hands each
    /// AM.* request to the handler of that method.
    /// </summary>
    public class RpcServerApiWrapper : MarshalByRefObject, IRpcServerApiWrapper
    {
        private static readonly Dictionary<string, Func<JsonRpc20Request, EngineContext, IRpcMethodHandler>> _handlers =
            new Dictionary<string, Func<JsonRpc20Request, EngineContext, IRpcMethodHandler>>
            {
                { RpcMethodName.Ping, (r, c) => new PingHandler(r, c) },
                { RpcMethodName.Initialize, (r, c) => new InitializeHandler(r, c) },
                { RpcMethodName.GetCapabilities, (r, c) => new GetCapabilitiesHandler(r, c) },
                { RpcMethodName.UpdateConfiguration, (r, c) => new UpdateConfigurationHandler(r, c) },
                { RpcMethodName.Shutdown, (r, c) => new ShutdownHandler(r, c) },
                { RpcMethodName.IsPolicyInstanceRunning, (r, c) => new IsPolicyInstanceRunningHandler(r, c) },
                { RpcMethodName.ExecutePolicy, (r, c) => new ExecutePolicyHandler(r, c) },
                { RpcMethodName.StopPolicy, (r, c) => new StopPolicyHandler(r, c) },
                { RpcMethodName.GetPolicyInstanceLog, (r, c) => new GetPolicyInstanceLogHandler(r, c) },
                { RpcMethodName.GetPolicyInstanceStatus, (r, c) => new GetPolicyInstanceStatusHandler(r, c) },
                { RpcMethodName.GetRunningPolicyCount, (r, c) => new GetRunningPolicyCountHandler(r, c) },
                { RpcMethodName.IsUpgradeAvailable, (r, c) => new IsUpgradeAvailableHandler(r, c) },
                { RpcMethodName.Upgrade, (r, c) => new UpgradeHandler(r, c) },
                { RpcMethodName.GetLatestVersion, (r, c) => new GetLatestVersionHandler(r, c) },
            };

        private readonly Log _log = new Log("RpcServerApiWrapper");
        private readonly EngineContext _context = new EngineContext();

        /// <summary>
        /// The method names this wrapper serves.
        /// </summary>
        public static IEnumerable<string> MethodNames => _handlers.Keys.ToArray();

        /// <summary>
        /// Returning null keeps the object alive between calls from the server's domain.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string Execute(string requestJson)
        {
            var request = JsonConvert.DeserializeObject<JsonRpc20Request>(requestJson);
            JsonRpc20Response response;

            try
            {
                if (_handlers.TryGetValue(request.Method, out var createHandler))
                {
                    response = createHandler(request, _context).Handle();
                }
                else
                {
                    _log.ErrorFormat("Method {0} not found", request.Method);
                    response = new JsonRpc20Response(request.Id, new JsonRpc20Error(JsonRpc20ErrorCode.MethodNotFoundRpc, $"Method \"{request.Method}\" not found.", string.Empty));
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{request.Method} failed", ex);
                response = new JsonRpc20Response(request.Id, new JsonRpc20Error(JsonRpc20ErrorCode.InternalErrorServer, ex.Message, ex.ToString()));
            }

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Called by the RPC server before it unloads this domain.
        /// </summary>
        public void Stop()
        {
            _log.Info("Stopping");
            _context.Shutdown();
        }
    }
}
