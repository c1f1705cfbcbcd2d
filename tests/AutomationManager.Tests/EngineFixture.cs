using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AutomationManager.Common.Models;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Instances;

namespace AutomationManager.Tests
{
    /// <summary>
    /// Points the Automation Manager at a temporary data folder and at the policy server stand-in
    /// that .ci/run starts on 127.0.0.1:18210 (user policy-user, password policy-pass).
    /// </summary>
    public static class TestEnvironment
    {
        public const string SamplePolicyId = "3f0c1a52-8d4e-4b6a-9c1e-2a7d5b9e4f10";
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "am-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("AUTOMATIONMANAGER_DATA", DataFolder);
        }

        /// <summary>
        /// Sets the data folder before the first log line picks its file; AMX inherits it.
        /// </summary>
        public static void Prepare()
        {
        }

        public static string PolicyServerConfig(string password = "policy-pass") =>
            Convert.ToBase64String(Encoding.ASCII.GetBytes(
                $"client1|policy-user|{Convert.ToBase64String(Encoding.UTF8.GetBytes(password))}||http://127.0.0.1:18210|policies"));

        public static string PolicyXml(string script) =>
            new System.Xml.Linq.XElement("Policy", new System.Xml.Linq.XElement("Script", script)).ToString();

        /// <summary>
        /// Polls until the condition holds; false after the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutSeconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < end)
            {
                if (condition())
                    return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        /// <summary>
        /// Whether a process runs the engine's script of this policy instance.
        /// </summary>
        public static bool ProcessRunsScriptOf(Guid instanceId)
        {
            return Directory.GetDirectories("/proc").Any(dir =>
            {
                try { return File.ReadAllText(Path.Combine(dir, "cmdline")).Contains($"am_{instanceId}.ps1"); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            });
        }
    }

    /// <summary>
    /// One engine instance, in its own AppDomain, loaded from the test's output folder.
    /// </summary>
    public class EngineFixture : IDisposable
    {
        internal IAutomationManagerInstance Instance { get; }

        public EngineFixture()
        {
            TestEnvironment.Prepare();
            Instance = new InstanceProvider().Create(new NormalizedVersion("1.0.0.0"), AppDomain.CurrentDomain.BaseDirectory);
            var response = Instance.Initialize(new AutomationManagerConfiguration
            {
                ConfigString = TestEnvironment.PolicyServerConfig(),
                ExecutionType = ExecutionType.DravoVik,
                LogFilePath = Path.Combine(TestEnvironment.DataFolder, "Logs")
            });
            if (response.ResultCode != 0)
                throw new InvalidOperationException($"Engine initialization failed with {response.ResultCode}");
        }

        public void Dispose()
        {
            Instance.Shutdown();
            Instance.UnloadWithoutDeletingFiles();
        }
    }
}
