using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CYMEVIA.Diagnostics.Contract;

namespace Cymevia.Tests
{
    /// <summary>
    /// A copy of the built engine folder (CYMEVIA.Diagnostics.exe with its config, libraries and
    /// shipped task definitions) in a temp folder, with a few product files for the tasks to find.
    /// </summary>
    public sealed class EngineFolder : IDisposable
    {
        private static readonly string[] EngineFiles =
        {
            "CYMEVIA.Diagnostics.exe", "CYMEVIA.Diagnostics.exe.config", "CYMEVIA.Diagnostics.Contract.dll", "log4net.dll", "DiagnosticsTasks.xml"
        };

        public EngineFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cymevia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(System.IO.Path.Combine(Path, "Logs"));
            Directory.CreateDirectory(System.IO.Path.Combine(Path, "Dumps"));
            foreach (var file in EngineFiles)
            {
                File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), System.IO.Path.Combine(Path, file));
            }

            File.WriteAllText(PathOf("Logs", "new.log"), "recent");
            File.WriteAllText(PathOf("Logs", "old.log"), "old");
            System.IO.File.SetLastWriteTime(PathOf("Logs", "old.log"), DateTime.Now.AddDays(-20));
            File.WriteAllText(PathOf("Dumps", "crash.dmp"), "dump");
        }

        public string Path { get; }

        public string PathOf(params string[] parts)
        {
            return System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());
        }

        public static List<string> Entries(string zipFile)
        {
            using (var zip = ZipFile.OpenRead(zipFile))
            {
                return zip.Entries.Select(e => e.FullName).ToList();
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }

        public sealed class NullLog : IDiagnosticLog
        {
            public void Debug(object message) { }
            public void DebugFormat(string format, params object[] args) { }
            public void Error(Exception e) { }
        }
    }
}
