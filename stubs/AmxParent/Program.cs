// Stand-in for the remote management agent that starts AMX: it creates the named pipe
// AMX_<instanceId>, starts AMX with a policy id, that instance id and a policy server
// configuration whose password is protected for the current user, reads the policy log AMX
// sends (4-byte little-endian length, then UTF-8 text), confirms it with one byte and prints it.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AmxParent
{
    public static class Program
    {
        /// <summary>
        /// AmxParent --amx AMX.exe --policy ID --server URL --user NAME --password PASSWORD
        /// [--segment policies] [--client NAME] [--parameters TEXT]
        /// </summary>
        public static int Main(string[] args)
        {
            string amx = null, policy = null, server = null, user = null, password = null, segment = "policies", client = "agent", parameters = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--amx": amx = args[i + 1]; break;
                    case "--policy": policy = args[i + 1]; break;
                    case "--server": server = args[i + 1]; break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--segment": segment = args[i + 1]; break;
                    case "--client": client = args[i + 1]; break;
                    case "--parameters": parameters = args[i + 1]; break;
                }
            }
            if (amx == null || policy == null || server == null || user == null || password == null)
            {
                Console.Error.WriteLine("Usage: AmxParent --amx AMX.exe --policy ID --server URL --user NAME --password PASSWORD [--segment S] [--client C] [--parameters TEXT]");
                return 2;
            }

            var instanceId = Guid.NewGuid();
            var arguments = $"-p {policy} -i {instanceId} -c {Config(client, user, password, server, segment)}";
            if (parameters != null)
                arguments += " -s " + Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters));
            var exitCode = RunAmx(amx, instanceId, arguments, TimeSpan.FromMinutes(5), out var log, out _);
            Console.Write(log);
            return exitCode;
        }

        /// <summary>
        /// Base64 of "client|user|base64(protected password)|domain|service|urlsegment".
        /// </summary>
        public static string Config(string client, string user, string password, string server, string segment)
        {
            var cipher = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
            var field = Convert.ToBase64String(Encoding.ASCII.GetBytes(cipher));
            return Convert.ToBase64String(Encoding.ASCII.GetBytes($"{client}|{user}|{field}||{server}|{segment}"));
        }

        /// <summary>
        /// Starts AMX with the arguments, listening on the pipe of the instance id, and returns its
        /// exit code; log is what AMX sent, or null when it sent nothing, and console what AMX
        /// printed. AMX is killed after the timeout.
        /// </summary>
        public static int RunAmx(string amxPath, Guid instanceId, string arguments, TimeSpan timeout, out string log, out string console)
        {
            log = null;
            var output = new StringBuilder();
            var onMono = Type.GetType("Mono.Runtime") != null;
            using (var pipe = new NamedPipeServerStream("AMX_" + instanceId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var process = Process.Start(new ProcessStartInfo(onMono ? "mono" : amxPath,
                (onMono ? $"\"{amxPath}\" " : string.Empty) + arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                var connected = pipe.WaitForConnectionAsync();
                if (Task.WaitAny(new Task[] { connected, Task.Run(() => { while (!process.HasExited) Thread.Sleep(100); }) }, timeout) == 0)
                {
                    var read = Task.Run(() => ReadMessage(pipe));
                    if (read.Wait(timeout))
                    {
                        log = read.Result;
                        pipe.WriteByte(1);
                        pipe.Flush();
                    }
                }
                if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                    process.Kill();
                process.WaitForExit();
                lock (output)
                    console = output.ToString();
                return process.ExitCode;
            }
        }

        private static string ReadMessage(Stream pipe)
        {
            var length = BitConverter.ToInt32(ReadExactly(pipe, 4), 0);
            return Encoding.UTF8.GetString(ReadExactly(pipe, length));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var offset = 0; offset < count;)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
    }
}
