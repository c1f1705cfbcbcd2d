using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.xmpp;
using dradaria.agent.module.RemoteExecutionModule;
using dradaria.agent.module.tunnel_common.io;
using Microsoft.Win32;
using Xunit;

namespace Dradaria.Tests
{
    /// <summary>
    /// Runs the remote control module's tasks through RemoteExecution.Execute. Needs what .ci/run sets up: sshd on
    /// 127.0.0.1:22 with the user rctunnel (password Tunnel-Pass-1) and plink.
    /// </summary>
    public class RemoteExecutionTests : IDisposable
    {
        private const string SshUser = "rctunnel";
        private const string SshPassword = "Tunnel-Pass-1";
        private const string ProcessKey = @"SOFTWARE\Branovik Technologies\Windows Software Probe\Remote Control\127.0.0.1";

        private readonly string _profile = Path.Combine(Path.GetTempPath(), "dradaria-rc-" + Guid.NewGuid().ToString("N"));
        private readonly string _served = Path.Combine(Path.GetTempPath(), "dradaria-dl-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener _http = new HttpListener();
        private readonly string _run = Guid.NewGuid().ToString("N");

        public RemoteExecutionTests()
        {
            Environment.SetEnvironmentVariable("USERPROFILE", _profile);
            Directory.CreateDirectory(_served);
            // The agent keeps plink in AgentCache beside its bin folder.
            string cache = Path.Combine(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).FullName, "AgentCache");
            Directory.CreateDirectory(cache);
            File.Copy("/usr/bin/plink", Path.Combine(cache, "plink.exe"), true);

            _http.Prefixes.Add("http://127.0.0.1:18410/");
            _http.Start();
            // Own threads, not the thread pool, which the blocked waits here would starve.
            new Thread(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _http.GetContext(); }
                    catch (Exception) { return; }
                    string path = Path.Combine(_served, Path.GetFileName(context.Request.Url.AbsolutePath));
                    context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                    if (File.Exists(path))
                    {
                        byte[] data = File.ReadAllBytes(path);
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _http.Close();
        }

        private static Hashtable Params(params string[] pairs)
        {
            var table = new Hashtable();
            for (int i = 0; i < pairs.Length; i += 2)
                table[pairs[i]] = pairs[i + 1];
            return table;
        }

        private static T_ActivityResult Single(T_RemoteExecutionTaskResult result)
        {
            return Assert.Single(result.Activities);
        }

        /// <summary>
        /// Serves the helper stand-in as the task's program and a data file; returns their digests.
        /// </summary>
        private string[] Serve(string program, string dataFile)
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RCStub.exe"), Path.Combine(_served, program), true);
            File.WriteAllText(Path.Combine(_served, dataFile), "data");
            using (var sha = SHA256.Create())
                return new[] { program, dataFile }
                    .Select(f => BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(_served, f)))).Replace("-", ""))
                    .ToArray();
        }

        private string[] WaitForStubRead(string uniqueId, string ini)
        {
            string read = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + uniqueId, ini + ".read");
            for (int i = 0; i < 100 && !File.Exists(read); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllLines(read);
        }

        [Fact]
        public void GenericConnect_TunnelCarriesBytes_DisconnectEndsIt()
        {
            var behind = new TcpListener(IPAddress.Loopback, 18401);
            behind.Start();
            // Echoes until it has echoed 5 bytes; the availability check connects first and sends none.
            var echo = new Thread(() =>
            {
                for (int n = 0; n < 5;)
                    using (TcpClient client = behind.AcceptTcpClient())
                    {
                        var buffer = new byte[5];
                        n = client.GetStream().Read(buffer, 0, 5);
                        client.GetStream().Write(buffer, 0, n);
                    }
            }) { IsBackground = true };
            echo.Start();
            string shutDownTask = null;
            ShutDownTunnels onShutDown = p => shutDownTask = p.RemoteControlTaskId;
            UIMessageExchange.TunnelsShutDown += onShutDown;
            try
            {
                var connect = RemoteExecution.Execute("RCConnectGenericTask", Params(
                    "RCType", "RemoteDesktop", "TargetIP", "127.0.0.1", "HostPort", "18401", "RemotePort", "18402",
                    "SSHServerIP", "127.0.0.1", "SSHServerUserName", SshUser, "SSHPassword", SshPassword,
                    "RemoteControlTaskId", "rc-1", "TaskId", "1"));
                Assert.Equal(0, Single(connect).Code);

                int pid = (int)Registry.LocalMachine.OpenSubKey(ProcessKey).GetValue("SshProcessId");
                Process plink = Process.GetProcessById(pid);
                Assert.False(plink.HasExited);
                string keyFile = Path.Combine(_profile, "RemoteControl", "PrivateKey.rc-1");
                Assert.True(File.Exists(keyFile));

                byte[] answer = new byte[5];
                for (int i = 0; ; i++)
                {
                    try
                    {
                        using (var client = new TcpClient("127.0.0.1", 18402))
                        {
                            client.ReceiveTimeout = 5000;
                            client.GetStream().Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
                            int n = client.GetStream().Read(answer, 0, 5);
                            if (n == 5)
                                break;
                        }
                    }
                    catch (SocketException) when (i < 50)
                    {
                    }
                    Thread.Sleep(200);
                }
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, answer);
                Assert.True(echo.Join(5000));

                var disconnect = RemoteExecution.Execute("RCDisconnectGenericTask", Params(
                    "RCType", "RemoteDesktop", "TargetIP", "127.0.0.1", "RemoteControlTaskId", "rc-1", "TaskId", "2"));
                Assert.Equal(0, Single(disconnect).Code);
                Assert.Null(Registry.LocalMachine.OpenSubKey(ProcessKey));
                Assert.False(File.Exists(keyFile));
                Assert.Equal("rc-1", shutDownTask);
                Assert.True(plink.WaitForExit(5000));
            }
            finally
            {
                if (Registry.LocalMachine.OpenSubKey(ProcessKey) != null)
                    RemoteExecution.Execute("RCDisconnectGenericTask", Params("TargetIP", "127.0.0.1", "RemoteControlTaskId", "rc-1"));
                UIMessageExchange.TunnelsShutDown -= onShutDown;
                behind.Stop();
            }
        }

        [Fact]
        public void GenericConnect_ServerNotAnswering_Gives999_AndGivesBackItsSlot()
        {
            // One more failed connect than the 5 tunnels allowed at once: each must still be tried.
            for (int i = 0; i < 6; i++)
            {
                var result = RemoteExecution.Execute("RCConnectGenericTask", Params(
                    "RCType", "GenericVNC", "TargetIP", "127.0.0.1", "HostPort", "18409", "RemotePort", "18408",
                    "SSHServerIP", "127.0.0.1", "SSHServerUserName", SshUser, "RemoteControlTaskId", "rc-2"));

                Assert.Equal(999, Single(result).Code);
            }
        }

        [Fact]
        public void ConnectUnattended_DownloadsFilesAndWritesIniForHelper()
        {
            string[] digests = Serve("RCPlatform.exe", "AutoConnect.dat");

            var result = RemoteExecution.Execute("RCConnectUnattendedTask", Params(
                "RCType", "remotedesktop", "TargetIP", "10.0.0.5", "UniqueID", "u-connect" + _run, "TaskId", "7",
                "SSHServerIP", "127.0.0.1", "SSHServerUserName", SshUser, "RemotePort", "18402", "HostPort", "3389",
                "DownloadURI", "http://127.0.0.1:18410/",
                "FileName1", "RCPlatform.exe", "Digest1", digests[0], "FileName2", "AutoConnect.dat", "Digest2", digests[1]));

            Assert.Equal(0, Single(result).Code);
            string[] read = WaitForStubRead("u-connect" + _run, "RCPlatform.ini");
            Assert.Contains("RemoteControlTask=ConnectUnattended", read);
            Assert.Contains("TargetIP=10.0.0.5", read);
            Assert.Contains("UniqueID=u-connect" + _run, read);
        }

        [Fact]
        public void ConnectUnattended_WrongDigest_RefusesFile()
        {
            string[] digests = Serve("RCPlatform.exe", "AutoConnect.dat");

            var result = RemoteExecution.Execute("RCConnectUnattendedTask", Params(
                "RCType", "RemoteDesktop", "TargetIP", "10.0.0.5", "UniqueID", "u-bad" + _run, "DownloadURI", "http://127.0.0.1:18410/",
                "FileName1", "RCPlatform.exe", "Digest1", digests[0], "FileName2", "AutoConnect.dat", "Digest2", digests[0]));

            Assert.Equal(201, Single(result).Code);
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "u-bad" + _run, "AutoConnect.dat")));
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "u-bad" + _run, "RCPlatform.ini")));
        }

        [Fact]
        public void ScriptLogic_InstallAndUninstall_WriteIniForHelper()
        {
            string[] digests = Serve("ScriptLogic.exe", "Logon.scr");

            var install = RemoteExecution.Execute("RCInstScriptLogicTask", Params(
                "TargetIP", "10.0.0.6", "UniqueID", "u-sl" + _run, "DownloadURI", "http://127.0.0.1:18410/",
                "FileName1", "ScriptLogic.exe", "Digest1", digests[0], "FileName2", "Logon.scr", "Digest2", digests[1],
                "OptionKey1", "Domain", "OptionVal1", "CORP"));
            Assert.Equal(0, Single(install).Code);
            string[] read = WaitForStubRead("u-sl" + _run, "ScriptLogic.ini");
            Assert.Contains("RemoteControlTask=InstScriptLogic", read);
            Assert.Contains("Domain=CORP", read);
            Assert.Contains("present: Logon.scr", read);

            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "u-sl" + _run, "ScriptLogic.ini.read"));
            var uninstall = RemoteExecution.Execute("RCUnInstScriptLogicTask", Params(
                "TargetIP", "10.0.0.6", "UniqueID", "u-sl" + _run, "DownloadURI", "http://127.0.0.1:18410/",
                "FileName1", "ScriptLogic.exe", "Digest1", digests[0]));
            Assert.Equal(0, Single(uninstall).Code);
            Assert.Contains("RemoteControlTask=UnInstScriptLogic", WaitForStubRead("u-sl" + _run, "ScriptLogic.ini"));
        }
    }
}
