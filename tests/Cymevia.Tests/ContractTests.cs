using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYMEVIA.Diagnostics.Contract;
using Xunit;

namespace Cymevia.Tests
{
    /// <summary>
    /// The contract library driving the built engine in its own AppDomain.
    /// </summary>
    public class ContractTests
    {
        private static void WaitWhileRunning(ProgressInfo progress)
        {
            var watch = Stopwatch.StartNew();
            while (progress.State == DiagnosticsState.Running && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void OptionsListTheShippedGroups()
        {
            using (var engine = new EngineFolder())
            using (var contract = ContractFactory.Create(engine.Path, new EngineFolder.NullLog()))
            {
                var options = contract.GetDataCollectionOptions();

                Assert.Equal(new[] { "Core", "Crash Dumps" }, options.Select(o => o.Name));
                var logs = options[0].Tasks.Single(t => t.Name == "Core Logs");
                Assert.True(logs.IsChecked);
                Assert.Equal(new[] { "Log Files" }, logs.Categories);
            }
        }

        [Fact]
        public void RunOfChosenGroupCollectsItsRecentFilesOnly()
        {
            using (var engine = new EngineFolder())
            using (var contract = ContractFactory.Create(engine.Path, new EngineFolder.NullLog()))
            {
                var zipFile = engine.PathOf("out", "result.zip");
                contract.RunDiagnostics(new ExecutionParameters
                {
                    ZipFilePath = zipFile, IgnoreFilesOlderThanDays = 5, IncludedGroups = new[] { "Core" }.ToList()
                });
                WaitWhileRunning(contract.GetProgress());

                Assert.Equal(DiagnosticsState.Finished, contract.GetProgress().State);
                Assert.Equal(2, contract.GetProgress().CompletedTaskCount);
                Assert.Equal(zipFile, contract.GetDiagnosticsResult());
                var entries = EngineFolder.Entries(zipFile);
                Assert.Contains("Core/Core Logs/new.log", entries);
                Assert.Contains("Core/Core Configuration/CYMEVIA.Diagnostics.exe.config", entries);
                Assert.DoesNotContain("Core/Core Logs/old.log", entries);
                Assert.DoesNotContain(entries, e => e.StartsWith("Crash Dumps/"));
            }
        }

        [Fact]
        public void RunWithoutProgressIsTimedOutAndItsZipRemoved()
        {
            using (var engine = new EngineFolder())
            using (var contract = ContractFactory.Create(engine.Path, new EngineFolder.NullLog()))
            {
                // Reading a FIFO nobody writes to blocks the log task.
                var fifo = engine.PathOf("Logs", "stalled.log");
                Process.Start("mkfifo", fifo).WaitForExit(5000);
                var zipFile = engine.PathOf("result.zip");
                contract.SetTimeoutParameters(50, 500);

                contract.RunDiagnostics(new ExecutionParameters { ZipFilePath = zipFile, IgnoreFilesOlderThanDays = 5 });
                WaitWhileRunning(contract.GetProgress());

                Assert.Equal(DiagnosticsState.Timeout, contract.GetProgress().State);
                Assert.Equal(0, contract.GetProgress().CompletedTaskCount);
                var watch = Stopwatch.StartNew();
                while (File.Exists(zipFile) && watch.Elapsed < TimeSpan.FromSeconds(10))
                {
                    Thread.Sleep(50);
                }
                Assert.False(File.Exists(zipFile));
            }
        }

        [Fact]
        public void FinishedRunIsNotCancelledAndCleanupDeletesItsZip()
        {
            using (var engine = new EngineFolder())
            using (var contract = ContractFactory.Create(engine.Path, new EngineFolder.NullLog()))
            {
                // No task matches, so the run ends at once: it must still end Finished.
                contract.RunDiagnostics(new ExecutionParameters { IncludedTasks = new[] { "none" }.ToList() });
                WaitWhileRunning(contract.GetProgress());
                var zipFile = contract.GetDiagnosticsResult();

                contract.CancelDiagnostics(DiagnosticsState.Cancelled);

                Assert.Equal(DiagnosticsState.Finished, contract.GetProgress().State);
                Assert.True(File.Exists(zipFile));
                contract.Cleanup();
                Assert.False(File.Exists(zipFile));
            }
        }
    }
}
