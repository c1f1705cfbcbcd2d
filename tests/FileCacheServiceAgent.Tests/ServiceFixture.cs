using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FileCacheServiceAgent.Interface.Client;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using Xunit;

namespace FileCacheServiceAgent.Tests
{
    /// <summary>
    /// Starts the service as the README does (mono FileCacheServiceAgent.exe debug) on the IPC port
    /// CacheService and TCP 15000, a second instance acting as the probe (IPC CacheServiceProbe, TCP
    /// 15001), python's http.server on 127.0.0.1:18301 serving WebRoot and moto's server on
    /// 127.0.0.1:18310 standing in for AWS SNS and SQS (AWS_ENDPOINT_URL points the service at it).
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string WebUrl = "http://127.0.0.1:18301/";
        public const string AwsUrl = "http://127.0.0.1:18310";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fcsa-tests-" + Guid.NewGuid().ToString("N"));
        public string WebRoot => Path.Combine(Root, "web");
        public string ServiceData => Path.Combine(Root, "service");
        private readonly Process _service, _probe, _web, _aws;

        public ServiceFixture()
        {
            Directory.CreateDirectory(WebRoot);
            _web = Start("python3", $"-m http.server 18301 --bind 127.0.0.1 --directory \"{WebRoot}\"", Root);
            _aws = Start("python3", "-m moto.server -H 127.0.0.1 -p 18310", Root);
            _probe = StartService("probe", "CacheServiceProbe", 15001);
            _service = StartService("service", "CacheService", 15000);
            var updateService = new UpdateService(Log);
            Wait(() => { updateService.Hello(); return true; }, 60);
        }

        public static readonly IMspLog Log = new MspLogT<MspLogTypeFileCacheServiceAgent>();

        /// <summary>
        /// A copy of the service program with its own app.config settings.
        /// </summary>
        private Process StartService(string name, string ipcPortName, int tcpPort)
        {
            string bin = Path.Combine(Root, name + "-bin");
            Directory.CreateDirectory(bin);
            string source = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(source))
                if (!Path.GetFileName(file).StartsWith("FileCacheServiceAgent.Tests"))
                    File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(bin, "FileCacheServiceAgent.exe.config"),
                "<configuration><appSettings>" +
                $"<add key=\"FileCacheServiceAgent.DataLocation\" value=\"{Path.Combine(Root, name)}\" />" +
                $"<add key=\"FileCacheServiceAgent.IpcPortName\" value=\"{ipcPortName}\" />" +
                $"<add key=\"FileCacheServiceAgent.TcpPort\" value=\"{tcpPort}\" />" +
                "<add key=\"FileCacheServiceAgent.TcpBindTo\" value=\"127.0.0.1\" />" +
                "<add key=\"FileCacheServiceAgent.SendRetryIntervalSeconds\" value=\"1\" />" +
                "<add key=\"FileCacheServiceAgent.MaxSendAttempts\" value=\"3\" />" +
                "</appSettings></configuration>");
            return Start("mono", "FileCacheServiceAgent.exe debug", bin);
        }

        private static Process Start(string fileName, string arguments, string directory)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["AWS_ENDPOINT_URL"] = AwsUrl;
            var process = Process.Start(startInfo);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Polls until the condition holds (exceptions count as not yet) or the time is up.
        /// </summary>
        public static void Wait(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            Exception last = null;
            while (DateTime.Now < end)
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception e)
                {
                    last = e;
                }
                Thread.Sleep(250);
            }
            throw new TimeoutException("Condition not met in " + seconds + " s. " + last);
        }

        public void Dispose()
        {
            foreach (Process process in new[] { _service, _probe, _web, _aws })
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
                catch (Exception)
                {
                }
            }
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
