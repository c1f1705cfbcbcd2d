namespace CYMEVIA.Diagnostics
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using CYMEVIA.Diagnostics.Contract;

    #endregion

    /// <summary>
    /// The engine's side of the diagnostics contract, created by ContractFactory in the engine's
    /// own AppDomain.
    /// </summary>
    public class InternalDiagnosticsContract : MarshalByRefObject, IInternalDiagnosticsContract
    {
        /// <summary>
        /// Lives until its domain is unloaded, however long a run or the host's pauses last.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public List<DataCollectionOption> GetDataCollectionOptions(string enginePath)
        {
            return new DiagnosticsEngine(new DirectoryInfo(enginePath)).Groups.Select(g => new DataCollectionOption
            {
                Name = g.Description,
                Tasks = g.Tasks.Select(t => new DataCollectionOptionTask
                {
                    Name = t.Description,
                    IsChecked = t.ShouldExecute,
                    Categories = t.Categories.ToList()
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// With groups or tasks named, runs only the tasks named or in a named group; else all.
        /// </summary>
        public void RunDiagnostics(string enginePath, string filePath, ProgressInfo progressInfo, ExecutionParameters executionParameters)
        {
            var engine = new DiagnosticsEngine(new DirectoryInfo(enginePath)) { OutputZipFile = filePath };
            var groups = executionParameters.IncludedGroups ?? new List<string>();
            var tasks = executionParameters.IncludedTasks ?? new List<string>();
            if (groups.Count > 0 || tasks.Count > 0)
            {
                engine.Groups.ForEach(g => g.Tasks.ForEach(t => t.ShouldExecute = groups.Contains(g.Description) || tasks.Contains(t.Description)));
            }

            engine.RunTasks(executionParameters.IgnoreFilesOlderThanDays, (completed, total) =>
            {
                progressInfo.TotalTaskCount = total;
                progressInfo.CompletedTaskCount = completed;
                progressInfo.LastUpdateDate = DateTime.Now;
            });
        }
    }
}
