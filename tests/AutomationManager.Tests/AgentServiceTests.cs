using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AutomationManager.AgentService;
using AutomationManager.Engine.Common.Results;
using AutomationManager.RpcServerApiWrapper;
using PolicyExecutionEngine;
using TelriLin.Contracts.Rpc;
using Xunit;

namespace AutomationManager.Tests
{
    /// <summary>
    /// The AM.* methods through the agent service's RPC server and its wrapper route. Each test
    /// initializes the engine itself, so the order of the tests does not matter. They run alone:
    /// the service's start ends every engine script runner on the machine.
    /// </summary>
    [Collection(nameof(AgentServiceTests))]
    public class AgentServiceTests : IClassFixture<AgentServiceFixture>
    {
        private readonly AgentServiceFixture _service;

        public AgentServiceTests(AgentServiceFixture service)
        {
            _service = service;
        }

        private void Initialize(string configString = null)
        {
            var result = _service.Result(RpcMethodName.Initialize, "configString=" + (configString ?? TestEnvironment.PolicyServerConfig()));
            Assert.Equal(ResultCodes.OK, (int)result["ResultCode"]);
        }

        private Guid ExecutePolicy(params string[] parameters)
        {
            var result = _service.Result(RpcMethodName.ExecutePolicy, parameters);
            Assert.Equal(ResultCodes.OK, (int)result["ResultCode"]);
            return (Guid)result["PolicyInstanceId"];
        }

        [Fact]
        public void Start_DeploysEngineAndServesWrapperRoute()
        {
            var deployed = (string)_service.Result(RpcMethodName.GetLatestVersion);
            Assert.True(File.Exists(Path.Combine(_service.EngineFolder, deployed, "AutomationManager.Engine.dll")));
            Assert.Equal("OK", (string)_service.Result(RpcMethodName.Ping));

            var methods = _service.Result(RpcMethodName.GetCapabilities)["Methods"].Select(m => (string)m).ToList();
            Assert.Equal(14, methods.Count);
            Assert.Contains(RpcMethodName.GetLatestVersion, methods);

            var unknown = _service.Call("AM.NoSuchMethod");
            Assert.Equal(JsonRpc20ErrorCode.MethodNotFoundRpc, unknown.Error.Code);
        }

        [Fact]
        public void Start_EndsRunnerThatAnEarlierEngineLeft()
        {
            Assert.True(_service.StaleRunner.Wait(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ExecutePolicy_FromPolicyServer_ReportsRunningFinishedLogAndCount()
        {
            Initialize();
            var id = ExecutePolicy("policyId=" + TestEnvironment.SamplePolicyId, "parameters=beta");
            var instance = "policyInstanceId=" + id;
            Assert.Equal(1, (int)_service.Result(RpcMethodName.GetRunningPolicyCount)["RunningPolicyCount"]);

            Assert.True(TestEnvironment.WaitFor(() =>
                (int)_service.Result(RpcMethodName.GetPolicyInstanceStatus, instance)["Status"] == (int)PolicyStatus.Success));
            Assert.False((bool)_service.Result(RpcMethodName.IsPolicyInstanceRunning, instance)["IsRunning"]);

            var log = (string)_service.Result(RpcMethodName.GetPolicyInstanceLog, instance)["Log"];
            Assert.Contains("Host report from", log);
            Assert.Contains("Start parameters: beta", log);
            Assert.Equal(0, (int)_service.Result(RpcMethodName.GetRunningPolicyCount)["RunningPolicyCount"]);
        }

        [Fact]
        public void StopPolicy_EndsRunningPolicy()
        {
            Initialize();
            var instance = "policyInstanceId=" + ExecutePolicy("policyId=" + Guid.NewGuid(), "payloadXml=" + TestEnvironment.PolicyXml("Start-Sleep -Seconds 60"));
            Assert.True(TestEnvironment.WaitFor(() => (bool)_service.Result(RpcMethodName.IsPolicyInstanceRunning, instance)["IsRunning"]));

            Assert.Equal(ResultCodes.OK, (int)_service.Result(RpcMethodName.StopPolicy, instance)["ResultCode"]);
            Assert.Equal(ResultCodes.PolicyNotFound, (int)_service.Result(RpcMethodName.IsPolicyInstanceRunning, instance)["ResultCode"]);
        }

        [Fact]
        public void UpdateConfiguration_InitializesAgainWithNewPolicyServerSettings()
        {
            Initialize(TestEnvironment.PolicyServerConfig("wrong-password"));
            var refused = _service.Result(RpcMethodName.ExecutePolicy, "policyId=" + TestEnvironment.SamplePolicyId);
            Assert.Equal(ResultCodes.Error, (int)refused["ResultCode"]);

            var updated = _service.Result(RpcMethodName.UpdateConfiguration, "configString=" + TestEnvironment.PolicyServerConfig());
            Assert.Equal(ResultCodes.OK, (int)updated["ResultCode"]);
            var instance = "policyInstanceId=" + ExecutePolicy("policyId=" + TestEnvironment.SamplePolicyId);
            Assert.True(TestEnvironment.WaitFor(() =>
                (int)_service.Result(RpcMethodName.GetPolicyInstanceStatus, instance)["Status"] == (int)PolicyStatus.Success));
            Assert.Contains("Host report from", (string)_service.Result(RpcMethodName.GetPolicyInstanceLog, instance)["Log"]);
        }

        [Fact]
        public void Upgrade_SwitchesToNewerVersionFolder()
        {
            Initialize();
            var current = new Version((string)_service.Result(RpcMethodName.GetCapabilities)["Version"]);
            Assert.False((bool)_service.Result(RpcMethodName.IsUpgradeAvailable));

            var newer = new Version(current.Major, current.Minor + 1, 0, 0);
            var newerFolder = Path.Combine(_service.EngineFolder, newer.ToString());
            Directory.CreateDirectory(newerFolder);
            foreach (var file in Directory.GetFiles(Path.Combine(_service.EngineFolder, current.ToString())))
            {
                File.Copy(file, Path.Combine(newerFolder, Path.GetFileName(file)));
            }
            Assert.True((bool)_service.Result(RpcMethodName.IsUpgradeAvailable));
            Assert.Equal(newer.ToString(), (string)_service.Result(RpcMethodName.GetLatestVersion));

            Assert.Equal(ResultCodes.OK, (int)_service.Result(RpcMethodName.Upgrade)["ResultCode"]);
            Assert.Contains(Path.Combine(newerFolder, "PolicyExecutionEngine.dll"), File.ReadAllText($"/proc/{_service.ProcessId}/maps"));

            Assert.Equal(newer.ToString(), (string)_service.Result(RpcMethodName.GetCapabilities)["Version"]);
            Assert.False((bool)_service.Result(RpcMethodName.IsUpgradeAvailable));
            Assert.False(Directory.Exists(Path.Combine(_service.EngineFolder, current.ToString())));
            Assert.Contains(newer.ToString(), File.ReadAllText(Path.Combine(_service.DataFolder, "upgrade.config")));
            Assert.Equal(0, (int)_service.Result(RpcMethodName.GetRunningPolicyCount)["ResultCode"]);
        }

        [Fact]
        public void Configuration_WithoutWrapperType_FailsNamingTheSetting()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var config = XDocument.Load(Path.Combine(folder, "AutomationManager.AgentService.exe.config"));
            config.Descendants("add").Single(e => (string)e.Attribute("key") == "RPCServer.Type").Remove();
            var configFile = Path.Combine(_service.DataFolder, "no-type.config");
            config.Save(configFile);

            var domain = AppDomain.CreateDomain("no-type", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = configFile });
            try
            {
                var error = Assert.Throws<TypeInitializationException>(() => domain.DoCallBack(ReadWrapperType));
                Assert.Contains("RPCServer.Type", error.InnerException.Message);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void ReadWrapperType()
        {
            GC.KeepAlive(AppConfiguration.Type);
        }

        [Fact]
        public void Shutdown_StopsEngine()
        {
            Initialize();
            Assert.Equal(ResultCodes.OK, (int)_service.Result(RpcMethodName.Shutdown)["ResultCode"]);

            var afterShutdown = _service.Call(RpcMethodName.GetRunningPolicyCount);
            Assert.Equal(JsonRpc20ErrorCode.InternalErrorServer, afterShutdown.Error.Code);
        }
    }

    [CollectionDefinition(nameof(AgentServiceTests), DisableParallelization = true)]
    public class AgentServiceCollection
    {
    }
}
