using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AutomationManager.RpcServerApiWrapper;
using Newtonsoft.Json.Linq;
using PolicyExecutionEngine.PolicyExecutor;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.Rpc;
using TelriLin.Logging;
using TelriLin.RpcLibrary;

namespace AutomationManager.Tests
{
    /// <summary>
    /// The agent service, started from the test's output folder under mono-service as the README
    /// starts it, with a data folder of its own; calls go through RpcClient to the endpoint of the
    /// service's app.config.
    /// </summary>
    public class AgentServiceFixture : IDisposable
    {
        private const string ServiceExe = "AutomationManager.AgentService.exe";
        private readonly Process _service;
        private readonly Guid _iid;
        private readonly string _endpoint;

        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "am-service-" + Guid.NewGuid().ToString("N"));

        public string EngineFolder => Path.Combine(DataFolder, "Engine");

        public int ProcessId => _service.Id;

        /// <summary>
        /// A runner that an earlier run of the engine left: PowerShell on an engine script, started
        /// before the service.
        /// </summary>
        public Task<ScriptResult> StaleRunner { get; }

        public AgentServiceFixture()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var settings = ConfigurationManager.OpenExeConfiguration(Path.Combine(folder, ServiceExe)).AppSettings.Settings;
            _iid = Guid.Parse(settings["RPCServer.IId"].Value);
            _endpoint = settings["RPCServer.Id"].Value;

            var startInfo = new ProcessStartInfo("mono", $"/usr/lib/mono/4.5/mono-service.exe -l:{Path.Combine(DataFolder, "service.lock")} {ServiceExe}")
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            };
            startInfo.EnvironmentVariables["AUTOMATIONMANAGER_DATA"] = DataFolder;
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            Directory.CreateDirectory(DataFolder);
            var staleId = Guid.NewGuid();
            StaleRunner = Task.Run(() => PolicyScript.Run(staleId, "Start-Sleep -Seconds 120", null));
            TestEnvironment.WaitFor(() => TestEnvironment.ProcessRunsScriptOf(staleId));
            _service = Process.Start(startInfo);

            // Ready once the RPC server answers and the engine binaries are deployed.
            if (!TestEnvironment.WaitFor(() => Call(RpcMethodName.Ping).Result?.ToString() == "OK" && File.Exists(Path.Combine(DataFolder, "upgrade.config"))))
            {
                Dispose();
                throw new InvalidOperationException("The agent service did not start.");
            }
        }

        public JsonRpc20Response Call(string method, params string[] parameters)
        {
            using (var client = new RpcClient(new MspLogT<MspLogTypeRpcServer>(), _iid, RpcProtocol.Ncalrpc, string.Empty, _endpoint))
            {
                return client.Execute(new JsonRpc20Request(method, parameters));
            }
        }

        /// <summary>
        /// The result of a call that must succeed.
        /// </summary>
        public JToken Result(string method, params string[] parameters)
        {
            var response = Call(method, parameters);
            if (response.Error != null)
            {
                throw new InvalidOperationException($"{method}: {response.Error.Code} {response.Error.Message}");
            }
            return response.Result == null ? JValue.CreateNull() : JToken.FromObject(response.Result);
        }

        public void Dispose()
        {
            // mono-service stops the service (OnStop) on SIGTERM.
            using (var kill = Process.Start("kill", $"-TERM {_service.Id}"))
            {
                kill.WaitForExit(10000);
            }
            if (!_service.WaitForExit(60000))
            {
                _service.Kill();
            }
            _service.Dispose();
        }
    }
}
