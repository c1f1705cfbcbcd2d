using System;
using AutomationManager.Common.Models;
using AutomationManager.Engine.Common.Configuration;
using TelriLin.Contracts.Rpc;

namespace AutomationManager.RpcServerApiWrapper.Handlers
{
    /// <summary>
    /// AM.Initialize: configString, executionType (default DravoVik), logFilePath,
    /// separateInstallerDisabled and version (default the latest version folder).
    /// </summary>
    public class InitializeHandler : RpcMethodHandlerBase
    {
        public InitializeHandler(JsonRpc20Request request, EngineContext context)
            : base(request, context)
        {
        }

        public override JsonRpc20Response Handle()
        {
            var version = GetParam("version");
            var configuration = new AutomationManagerConfiguration
            {
                ConfigString = GetParam("configString"),
                ExecutionType = (ExecutionType)Enum.Parse(typeof(ExecutionType), GetParam("executionType") ?? nameof(ExecutionType.DravoVik), true),
                LogFilePath = GetParam("logFilePath"),
                SeparateInstallerDisabled = GetBoolParam("separateInstallerDisabled"),
                StartupVersion = version != null ? new NormalizedVersion(version) : Context.GetLatestVersion() ?? Context.CurrentVersion
            };
            return Result(Context.Initialize(configuration));
        }
    }
}
