using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AutomationManager.Logging;
using PolicyExecutionEngine;
using PolicyExecutionEngine.PolicyExecutor;

namespace PolicyExecutor
{
    /// <summary>
    /// A queued policy run.
    /// </summary>
    public class Policy
    {
        public Guid PolicyID { get; set; }
        public Guid PolicyInstanceID { get; set; }
        public string Script { get; set; }
        public string Parameters { get; set; }
    }

    public enum ExecutorState
    {
        Ready,
        Busy,
        Invalid
    }

    public delegate void ExecutorReadyHandler(ConcurrentExecutor sender);

    /// <summary>
    /// Runs policies on background threads, at most MaxJobs at a time. It is one per AppDomain;
    /// OnReady is raised whenever a run ends, and after Run accepts a run while there is still room.
    /// </summary>
    public class ConcurrentExecutor
    {
        private const string MODULE = "ConcurrentExecutor";
        private readonly object _locker = new object();
        private readonly HashSet<Guid> _running = new HashSet<Guid>();

        private ConcurrentExecutor()
        {
        }

        public static ConcurrentExecutor Instance { get; } = new ConcurrentExecutor();

        public event ExecutorReadyHandler OnReady;

        public int MaxJobs { get; set; } = 1;

        public ExecutorState State
        {
            get
            {
                lock (_locker)
                    return _running.Count < MaxJobs ? ExecutorState.Ready : ExecutorState.Busy;
            }
        }

        public void Run(Policy policy, IResultsStore resultsStore)
        {
            bool hasRoom;
            lock (_locker)
            {
                if (_running.Count >= MaxJobs)
                    throw new InvalidOperationException($"{MODULE}: {MaxJobs} jobs are running already.");
                _running.Add(policy.PolicyInstanceID);
                hasRoom = _running.Count < MaxJobs;
            }

            new Thread(() =>
            {
                try
                {
                    PolicyScript.RunAndRecord(resultsStore, policy.PolicyInstanceID, policy.Script, policy.Parameters);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, MODULE);
                    resultsStore.AppendResults(policy.PolicyInstanceID, $"The policy could not be run: {ex.Message}");
                }
                finally
                {
                    lock (_locker)
                        _running.Remove(policy.PolicyInstanceID);
                    OnReady?.Invoke(this);
                }
            }) { IsBackground = true, Name = "Policy " + policy.PolicyInstanceID }.Start();
            if (hasRoom)
                OnReady?.Invoke(this);
        }

        public void StopJob(Guid policyInstanceId)
        {
            PolicyProcessKiller.KillProcesses(policyInstanceId);
        }

        public void StopAllJobs()
        {
            List<Guid> running;
            lock (_locker)
                running = new List<Guid>(_running);
            running.ForEach(PolicyProcessKiller.KillProcesses);
        }
    }

    /// <summary>
    /// Ends the PowerShell process of a policy run of this AppDomain.
    /// </summary>
    public static class PolicyProcessKiller
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<Guid, Process> Processes = new Dictionary<Guid, Process>();
        private static readonly HashSet<Guid> StoppedBeforeStart = new HashSet<Guid>();

        /// <summary>
        /// A policy stopped before its process started has that process ended at once.
        /// </summary>
        public static void Register(Guid policyInstanceId, Process process)
        {
            lock (Sync)
            {
                Processes[policyInstanceId] = process;
                if (!StoppedBeforeStart.Remove(policyInstanceId))
                    return;
            }
            Kill(policyInstanceId, process);
        }

        public static void Unregister(Guid policyInstanceId)
        {
            lock (Sync)
                Processes.Remove(policyInstanceId);
        }

        public static void KillProcesses(Guid policyInstanceId)
        {
            Process process;
            lock (Sync)
            {
                if (!Processes.TryGetValue(policyInstanceId, out process))
                {
                    StoppedBeforeStart.Add(policyInstanceId);
                    return;
                }
            }
            Kill(policyInstanceId, process);
        }

        private static void Kill(Guid policyInstanceId, Process process)
        {
            try
            {
                // The PowerShell dotnet tool's launcher runs PowerShell as its child process.
                foreach (var childId in ChildProcessIds(process.Id))
                {
                    try { Process.GetProcessById(childId).Kill(); }
                    catch (Exception) { /* ended already */ }
                }
                process.Kill();
                Logger.Info($"Killed process {process.Id} of policy instance {policyInstanceId}", nameof(PolicyProcessKiller));
            }
            catch (InvalidOperationException)
            {
                // The process has ended already.
            }
        }

        private static IEnumerable<int> ChildProcessIds(int parentId)
        {
            return ProcessIds("stat", stat =>
            {
                // pid (comm) state ppid ...
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return fields.Length > 1 && fields[1] == parentId.ToString();
            });
        }

        /// <summary>
        /// The processes that run an engine script, "-File &lt;temp&gt;/am_&lt;instance id&gt;.ps1" (see
        /// PolicyScript.Run).
        /// </summary>
        private static IEnumerable<int> ScriptProcessIds()
        {
            return ProcessIds("cmdline", cmdline =>
            {
                var args = cmdline.Split('\0');
                for (var i = 1; i < args.Length; i++)
                {
                    var name = Path.GetFileName(args[i]);
                    if (string.Equals(args[i - 1], "-File", StringComparison.OrdinalIgnoreCase)
                        && args[i] == Path.Combine(Path.GetTempPath(), name)
                        && name.StartsWith("am_") && name.EndsWith(".ps1")
                        && Guid.TryParse(name.Substring(3, name.Length - 7), out _))
                        return true;
                }
                return false;
            });
        }

        /// <summary>
        /// The ids of the processes whose file of this name under /proc matches; none without /proc.
        /// </summary>
        private static IEnumerable<int> ProcessIds(string file, Func<string, bool> match)
        {
            if (!Directory.Exists("/proc"))
                yield break;
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                string text;
                if (!int.TryParse(Path.GetFileName(dir), out var id))
                    continue;
                try { text = File.ReadAllText(Path.Combine(dir, file)); }
                catch (Exception) { continue; }
                if (match(text))
                    yield return id;
            }
        }

        /// <summary>
        /// Ends every script runner process on the machine, those left by an earlier run of the
        /// service included: the runners of either name and the PowerShell processes that run an
        /// engine script.
        /// </summary>
        public static void KillAllProcesses()
        {
            foreach (var name in new[] { "AutomationManager.ScriptRunner32", "AutomationManager.ScriptRunner64" })
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // The process has ended already.
                    }
                }
            }
            foreach (var id in ScriptProcessIds())
            {
                try { Process.GetProcessById(id).Kill(); }
                catch (Exception) { /* ended already */ }
            }
        }
    }

    /// <summary>
    /// Module-tagged messages into the engine's log.
    /// </summary>
    public static class Logger
    {
        private static readonly Log _log = new Log("PolicyExecutor");

        public static void Info(string message, string module) => _log.Info($"{module}: {message}");

        public static void Error(string message, string module) => _log.Error($"{module}: {message}");

        public static void Error(Exception exception, string module) => _log.Error($"{module}: {exception.Message}", exception);
    }
}
