using System;
using AutomationManager.Engine.Common.Execution;
using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.ExecutePolicy: policyId, parameters, payloadXml, user, password, domain,
    /// runAsLoggedOnUser. The result carries the instance id to poll with.
    /// </summary>
    public class ExecutePolicyHandler : RpcMethodHandlerBase
    {
        public ExecutePolicyHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            var user = GetParam("user");
            var password = GetParam("password");
            var domain = GetParam("domain");
            var parameters = new AutomationPolicyParameters
            {
                PolicyId = Guid.Parse(GetRequiredParam("policyId")),
                Parameters = GetParam("parameters"),
                PayloadXml = GetParam("payloadXml"),
                User = user,
                Password = password,
                Domain = domain,
                RunAsLoggedOnUser = GetBoolParam("runAsLoggedOnUser"),
                Credential = user == null ? null : new Credential { User = user, Password = password, Domain = domain }
            };
            return Result(Context.GetInstance().ExecutePolicy(parameters));
        }
    }
}
