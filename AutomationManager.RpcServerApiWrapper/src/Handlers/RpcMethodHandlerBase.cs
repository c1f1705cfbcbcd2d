using System;
using System.Collections.Generic;
using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// Holds the request and the shared engine for one call. Parameters come as "name=value"
    /// strings, the form JsonRpc20Request.GetParams reads.
    /// </summary>
    public abstract class RpcMethodHandlerBase : IRpcMethodHandler
    {
        private readonly Dictionary<string, string> _params;

        protected RpcMethodHandlerBase(JsonRpc20Request request, EngineContext context)
        {
            Request = request;
            Context = context;
            _params = request.GetParams();
        }

        protected JsonRpc20Request Request { get; }

        protected EngineContext Context { get; }

        public abstract JsonRpc20Response Handle();

        protected JsonRpc20Response Result(object result)
        {
            return new JsonRpc20Response(Request.Id, result);
        }

        /// <summary>
        /// Null when the parameter is not given.
        /// </summary>
        protected string GetParam(string name)
        {
            return _params.TryGetValue(name, out var value) ? value : null;
        }

        protected string GetRequiredParam(string name)
        {
            return GetParam(name) ?? throw new ArgumentException($"The parameter {name} is missing.", name);
        }

        protected bool GetBoolParam(string name)
        {
            return bool.TryParse(GetParam(name), out var value) && value;
        }

        protected Guid PolicyInstanceId => Guid.Parse(GetRequiredParam("policyInstanceId"));
    }
}
