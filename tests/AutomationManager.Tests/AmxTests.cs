using System;
using System.IO;
using System.Text;
using AMX;
using Xunit;

namespace AutomationManager.Tests
{
    public class AmxTests
    {
        private static readonly string AmxPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AMX.exe");

        public AmxTests()
        {
            TestEnvironment.Prepare();
        }

        [Fact]
        public void Run_ThroughParent_ReturnsLogOfServedPolicy()
        {
            var instanceId = Guid.NewGuid();
            var config = AmxParent.Program.Config("client1", "policy-user", "policy-pass", "http://127.0.0.1:18210", "policies");
            var parameters = Convert.ToBase64String(Encoding.UTF8.GetBytes("<parameters>Données-Zürich</parameters>"));

            var exitCode = AmxParent.Program.RunAmx(AmxPath, instanceId, $"-p {TestEnvironment.SamplePolicyId} -i {instanceId} -c {config} -s {parameters}", TimeSpan.FromMinutes(2), out var log, out _);

            Assert.Equal(0, exitCode);
            Assert.Contains("Host report from", log);
            Assert.Contains("Start parameters: <parameters>Données-Zürich</parameters>", log);
        }

        [Fact]
        public void Run_WithTooFewArguments_PrintsUsageAndRunsNoPolicy()
        {
            var exitCode = AmxParent.Program.RunAmx(AmxPath, Guid.Empty, $"-p {TestEnvironment.SamplePolicyId}", TimeSpan.FromMinutes(2), out var log, out var console);

            Assert.Equal(1, exitCode);
            Assert.Contains("Usage: amx", console);
            Assert.Null(log);
        }

        [Fact]
        public void Parameters_MalformedIdentifier_PrintsUsage()
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.False(new AutoManExecutor().GetParameters(new[] { "-p", "not-a-guid", "-i", Guid.NewGuid().ToString(), "-C", "x" }));
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Contains("Usage: amx", output.ToString());
        }

        [Fact]
        public void CommandLine_FirstValueWins_BareOptionsAreTrue_OnlyLowerCaseConfigIsDecrypted()
        {
            var config = AmxParent.Program.Config("client1", "policy-user", "secret", "http://127.0.0.1:18210", "policies");

            var line = new CommandLine(new[] { "-p", "first", "-p", "second", "-u", "-c", config, "-w" });
            Assert.Equal("first", line["p"]);
            Assert.Equal("true", line["u"]);
            Assert.Equal("true", line["w"]);
            var fields = Encoding.ASCII.GetString(Convert.FromBase64String(line["c"])).Split('|');
            Assert.Equal("secret", Encoding.UTF8.GetString(Convert.FromBase64String(fields[2])));

            Assert.Equal(config, new CommandLine(new[] { "-C", config })["c"]);
            Assert.Throws<ArgumentException>(() => new CommandLine(new[] { "-c", Convert.ToBase64String(Encoding.ASCII.GetBytes("a|b")) }));
        }
    }
}
