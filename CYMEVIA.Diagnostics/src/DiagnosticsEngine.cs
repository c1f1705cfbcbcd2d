namespace CYMEVIA.Diagnostics
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Xml.Linq;

    using log4net;

    using CYMEVIA.Diagnostics.Model;

    #endregion

    /// <summary>
    /// Loads the task groups defined in the DiagnosticsTasks*.xml files of its folder and runs the
    /// selected tasks into one zip, with the user's comments and attachments.
    /// </summary>
    public class DiagnosticsEngine
    {
        private const string DefinitionFilePattern = "DiagnosticsTasks*.xml";
        private const string CommentsEntryName = "Comments.txt";
        private const string AttachmentsFolder = "Attachments";

        private static readonly ILog Log = LogManager.GetLogger(typeof(DiagnosticsEngine));
        private readonly DirectoryInfo _directory;

        public DiagnosticsEngine(DirectoryInfo directory)
        {
            _directory = directory;
            Groups = directory.GetFiles(DefinitionFilePattern).OrderBy(f => f.Name).SelectMany(f => LoadGroups(f.FullName)).ToList();
        }

        public List<TaskGroup> Groups { get; private set; }

        public string OutputZipFile { get; set; }

        public string Comments { get; set; }

        public IList<string> Attachments { get; set; }

        /// <summary>
        /// Runs every task whose ShouldExecute is set and reports (completed, total) after each one.
        /// With 0 days no log file is skipped.
        /// </summary>
        public void RunTasks(int ignoreOlderThanDays, Action<int, int> progress)
        {
            var tasks = Groups.SelectMany(g => g.Tasks.Where(t => t.ShouldExecute).Select(t => Tuple.Create(g, t))).ToList();
            var notBefore = ignoreOlderThanDays > 0 ? DateTime.Now.AddDays(-ignoreOlderThanDays) : DateTime.MinValue;
            progress?.Invoke(0, tasks.Count);

            var zipFile = Path.GetFullPath(OutputZipFile);
            Directory.CreateDirectory(Path.GetDirectoryName(zipFile));
            using (var zip = new ZipArchive(File.Create(zipFile), ZipArchiveMode.Create))
            {
                for (var i = 0; i < tasks.Count; i++)
                {
                    Log.InfoFormat("Running task '{0}' of group '{1}'.", tasks[i].Item2.Description, tasks[i].Item1.Description);
                    tasks[i].Item2.Collect(zip, tasks[i].Item1.Description + "/" + tasks[i].Item2.Description, _directory.FullName, notBefore);
                    progress?.Invoke(i + 1, tasks.Count);
                }

                if (!string.IsNullOrEmpty(Comments))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(CommentsEntryName).Open()))
                    {
                        writer.Write(Comments);
                    }
                }

                foreach (var attachment in Attachments ?? new List<string>())
                {
                    DiagnosticsTask.AddFile(zip, AttachmentsFolder + "/" + Path.GetFileName(attachment), attachment);
                }
            }

            Log.InfoFormat("Diagnostics written to {0}.", zipFile);
        }

        private static IEnumerable<TaskGroup> LoadGroups(string definitionFile)
        {
            return XDocument.Load(definitionFile).Root.Elements("group").Select(g => new TaskGroup
            {
                Description = (string)g.Attribute("description"),
                Tasks = g.Elements("task").Select(t => new DiagnosticsTask
                {
                    Description = (string)t.Attribute("description"),
                    ShouldExecute = true,
                    Categories = ((string)t.Attribute("categories") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                    Path = (string)t.Attribute("path"),
                    Pattern = (string)t.Attribute("pattern")
                }).ToList()
            });
        }
    }
}
