using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PolicyExecutor.Utils
{
    public interface IPowerShellUtility
    {
        Version MinVersionSupported { get; }
        bool VerifyVersionInstalled(Version minVersion);
    }

    /// <summary>
    /// Finds PowerShell: the file named by the environment variable AM_POWERSHELL, else pwsh or
    /// powershell on the PATH.
    /// </summary>
    public class PowerShellUtility : IPowerShellUtility
    {
        public Version MinVersionSupported { get; } = new Version(3, 0);

        public static string ExecutablePath
        {
            get
            {
                var configured = Environment.GetEnvironmentVariable("AM_POWERSHELL");
                if (!string.IsNullOrEmpty(configured))
                    return configured;
                var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator);
                return new[] { "pwsh", "pwsh.exe", "powershell.exe" }
                    .SelectMany(name => folders.Select(folder => Path.Combine(folder, name)))
                    .FirstOrDefault(File.Exists) ?? "pwsh";
            }
        }

        /// <summary>
        /// Asks PowerShell for its version; false when it cannot be run or is older.
        /// </summary>
        public bool VerifyVersionInstalled(Version minVersion)
        {
            try
            {
                var startInfo = new ProcessStartInfo(ExecutablePath, "-NoProfile -NonInteractive -Command \"$PSVersionTable.PSVersion.ToString()\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Logger.Info($"PowerShell {output.Trim()} found at {startInfo.FileName}", nameof(PowerShellUtility));
                    return Version.TryParse(output.Trim().Split('-')[0], out var installed) && installed >= minVersion;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(PowerShellUtility));
                return false;
            }
        }
    }

    /// <summary>
    /// Encoding in which the scripts' output is read.
    /// </summary>
    public static class PowerShellEncoding
    {
        public static Encoding OutputEncoding { get; private set; } = Encoding.Default;

        public static void Configure()
        {
            OutputEncoding = new UTF8Encoding(false);
        }
    }
}
