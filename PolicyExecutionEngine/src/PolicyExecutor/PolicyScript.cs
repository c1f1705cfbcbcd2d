using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Linq;
using global::PolicyExecutor;
using global::PolicyExecutor.Utils;

namespace PolicyExecutionEngine.PolicyExecutor
{
    /// <summary>
    /// Exit code and output of one script run.
    /// </summary>
    public class ScriptResult
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        public string ErrorOutput { get; set; }
    }

    /// <summary>
    /// A policy is XML whose Script element holds the PowerShell script:
    /// &lt;Policy Name="..."&gt;&lt;Script&gt;...&lt;/Script&gt;&lt;/Policy&gt;. The script runs
    /// in its own PowerShell process and gets the start parameters as its first argument.
    /// </summary>
    public static class PolicyScript
    {
        /// <summary>
        /// Throws when the XML holds no script.
        /// </summary>
        public static string FromXml(string policyXml)
        {
            var script = XDocument.Parse(policyXml).Root?.Element("Script")?.Value;
            if (string.IsNullOrWhiteSpace(script))
                throw new InvalidDataException("The policy holds no script.");
            return script;
        }

        /// <summary>
        /// Runs the script, marking the run as running in the store and, when it has ended, adding
        /// its output and error output to the store's log and marking it Success (ended). Throws
        /// when PowerShell cannot be started.
        /// </summary>
        public static ScriptResult RunAndRecord(IResultsStore resultsStore, Guid instanceId, string script, string parameters)
        {
            resultsStore.SetStatus(instanceId, PolicyStatus.ExecutorProcessRunning);
            try
            {
                var result = Run(instanceId, script, parameters);
                resultsStore.AppendResults(instanceId, result.Output + result.ErrorOutput);
                return result;
            }
            finally
            {
                resultsStore.SetStatus(instanceId, PolicyStatus.Success);
            }
        }

        public static ScriptResult Run(Guid instanceId, string script, string parameters)
        {
            var scriptFile = Path.Combine(Path.GetTempPath(), $"am_{instanceId}.ps1");
            File.WriteAllText(scriptFile, script, new UTF8Encoding(false));
            try
            {
                var startInfo = new ProcessStartInfo(PowerShellUtility.ExecutablePath,
                    $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptFile}\" \"{(parameters ?? string.Empty).Replace("\"", "\\\"")}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = PowerShellEncoding.OutputEncoding,
                    StandardErrorEncoding = PowerShellEncoding.OutputEncoding
                };
                startInfo.EnvironmentVariables["NO_COLOR"] = "1";
                startInfo.EnvironmentVariables["TERM"] = "dumb";

                var output = new StringBuilder();
                var errorOutput = new StringBuilder();
                using (var process = new Process { StartInfo = startInfo })
                {
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errorOutput) errorOutput.AppendLine(e.Data); };
                    process.Start();
                    PolicyProcessKiller.Register(instanceId, process);
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    PolicyProcessKiller.Unregister(instanceId);
                    return new ScriptResult { ExitCode = process.ExitCode, Output = output.ToString(), ErrorOutput = errorOutput.ToString() };
                }
            }
            finally
            {
                File.Delete(scriptFile);
            }
        }
    }
}
