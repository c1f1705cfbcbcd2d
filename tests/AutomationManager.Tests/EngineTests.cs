using System;
using System.IO;
using System.Linq;
using AutomationManager.Common.Models;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Common.Execution;
using AutomationManager.Engine.Common.Results;
using AutomationManager.Engine.Instances;
using AutomationManager.Engine.Monitoring;
using PolicyExecutionEngine;
using PolicyExecutor;
using Xunit;

namespace AutomationManager.Tests
{
    public class EngineTests : IClassFixture<EngineFixture>
    {
        private readonly IAutomationManagerInstance _engine;

        public EngineTests(EngineFixture fixture)
        {
            _engine = fixture.Instance;
        }

        [Fact]
        public void PolicyFromServer_RunsAndReportsStatusStartTimeAndLog()
        {
            var started = DateTime.UtcNow.AddSeconds(-2);
            var response = _engine.ExecutePolicy(new AutomationPolicyParameters { PolicyId = Guid.Parse(TestEnvironment.SamplePolicyId), Parameters = "alpha" });
            Assert.Equal(ResultCodes.OK, response.ResultCode);

            var id = response.PolicyInstanceId;
            Assert.True(TestEnvironment.WaitFor(() => _engine.GetPolicyInstanceStatus(id).Status == (int)PolicyStatus.Success));
            var running = _engine.IsPolicyInstanceRunning(id);
            Assert.Equal(ResultCodes.OK, running.ResultCode);
            Assert.False(running.IsRunning);
            Assert.True(DateTime.Parse(running.StartTime) >= started.AddSeconds(-1));

            var log = _engine.GetPolicyInstanceLog(id);
            Assert.Equal(ResultCodes.OK, log.ResultCode);
            Assert.Contains("Host report from", log.Log);
            Assert.Contains("Start parameters: alpha", log.Log);
        }

        [Fact]
        public void StopPolicy_EndsRunningPolicy()
        {
            var response = _engine.ExecutePolicy(new AutomationPolicyParameters { PayloadXml = TestEnvironment.PolicyXml("Start-Sleep -Seconds 60") });
            var id = response.PolicyInstanceId;
            Assert.True(TestEnvironment.WaitFor(() => _engine.IsPolicyInstanceRunning(id).IsRunning));

            Assert.Equal(ResultCodes.OK, _engine.Stop(id).ResultCode);

            Assert.True(TestEnvironment.WaitFor(() => !TestEnvironment.ProcessRunsScriptOf(id), 10));
            Assert.Equal(ResultCodes.PolicyNotFound, _engine.IsPolicyInstanceRunning(id).ResultCode);
        }

        [Fact]
        public void UnknownInstance_AnswersNotFound()
        {
            var id = Guid.NewGuid();
            Assert.Equal(ResultCodes.PolicyNotFound, _engine.IsPolicyInstanceRunning(id).ResultCode);
            Assert.Equal(ResultCodes.PolicyNotFound, _engine.GetPolicyInstanceStatus(id).ResultCode);
            Assert.Equal(ResultCodes.PolicyNotFound, _engine.GetPolicyInstanceLog(id).ResultCode);
            Assert.Equal(ResultCodes.PolicyNotFound, _engine.Stop(id).ResultCode);
        }

        [Fact]
        public void UnknownPolicy_IsReportedAsError()
        {
            var response = _engine.ExecutePolicy(new AutomationPolicyParameters { PolicyId = Guid.NewGuid() });
            Assert.Equal(ResultCodes.Error, response.ResultCode);
            Assert.Contains("404", response.Results);
        }

        [Fact]
        public void FailingScript_GivesErrorOutputAndExitCode()
        {
            var rmm = new InstanceProvider().Create(new NormalizedVersion("1.0.0.0"), AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                Assert.Equal(ResultCodes.OK, rmm.Initialize(new AutomationManagerConfiguration { ExecutionType = ExecutionType.Rmm }).ResultCode);
                var response = rmm.ExecutePolicy(new AutomationPolicyParameters { PayloadXml = TestEnvironment.PolicyXml("'checking'; [Console]::Error.WriteLine('disk full'); exit 7") });

                Assert.Equal(ResultCodes.OK, response.ResultCode);
                Assert.Equal(7, response.ExitCode);
                Assert.Contains("disk full", response.ErrorOutput);
                Assert.Contains("checking", response.Results);
            }
            finally
            {
                rmm.Shutdown();
                rmm.UnloadWithoutDeletingFiles();
            }
        }

        [Theory]
        [InlineData("9.9.9.9", "AutomationManager.Engine.dll")]
        [InlineData("9.9.9.8", "AUTOMATIONMANAGER.ENGINE.DLL")]
        public void VersionFolder_WithUnsignedInternalAssembly_IsRefused(string version, string listedName)
        {
            var folder = Path.Combine(TestEnvironment.DataFolder, "Engine", version);
            Directory.CreateDirectory(folder);
            File.Copy(typeof(AutomationManagerClient).Assembly.Location, Path.Combine(folder, "AutomationManager.Engine.dll"), true);
            File.WriteAllText(Path.Combine(folder, "Settings.xml"),
                $"<Settings><InternalAssemblies><Assembly>{listedName}</Assembly></InternalAssemblies><ThirdPartyAssemblies /></Settings>");

            Assert.Throws<InvalidOperationException>(() => new InstanceProvider().Create(new NormalizedVersion(version)));
        }
    }

    public class PolicyQueueTests
    {
        public PolicyQueueTests()
        {
            TestEnvironment.Prepare();
        }

        [Fact]
        public void Queue_StartsQueuedPoliciesUpToTheLimitAtOnce()
        {
            var store = new ResultsStore();
            var ids = Enumerable.Range(0, 5).Select(_ => Guid.NewGuid()).ToList();
            var release = Path.Combine(TestEnvironment.DataFolder, "release-" + Guid.NewGuid());
            var mostRunning = 0;
            Func<int> running = () => mostRunning = Math.Max(mostRunning, ids.Count(id => store.GetStatus(id) == PolicyStatus.ExecutorProcessRunning));
            using (var handler = new PolicyHandler(store) { MaxConcurrentJobs = 4 })
            {
                foreach (var id in ids)
                {
                    store.AddPolicy(id);
                    handler.EnqueuePolicy(new Policy { PolicyInstanceID = id, Script = $"while (-not (Test-Path '{release}')) {{ Start-Sleep -Milliseconds 100 }}" });
                }

                bool fourStarted = TestEnvironment.WaitFor(() => running() == 4, 20);
                bool fifthWaits = store.GetStatus(ids[4]) != PolicyStatus.ExecutorProcessRunning;
                File.WriteAllText(release, "");
                Assert.True(fourStarted);
                Assert.True(fifthWaits);
                Assert.True(TestEnvironment.WaitFor(() => running() >= 0 && ids.All(id => store.GetStatus(id) == PolicyStatus.Success), 90));
            }
            Assert.Equal(4, mostRunning);
        }
    }
}
