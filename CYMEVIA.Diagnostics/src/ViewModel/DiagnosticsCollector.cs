namespace CYMEVIA.Diagnostics.ViewModel
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using log4net;

    using CYMEVIA.Diagnostics.Model;

    #endregion

    /// <summary>
    /// The main window's view model: holds the user's choices for the engine and the page shown,
    /// first the Configuration, then the progress text of a run, then the Outcome.
    /// </summary>
    internal class DiagnosticsCollector : ViewModelBase
    {
        private const string ActiveDiagnosticsCategory = "Active Diagnostics";
        private static readonly ILog Log = LogManager.GetLogger(typeof(DiagnosticsCollector));

        private readonly DiagnosticsEngine _engine;
        private object _currentPage;

        public DiagnosticsCollector(DiagnosticsEngine engine)
        {
            _engine = engine;
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                    string.Format("Diagnostics-{0:yyyyMMdd-HHmmss}.zip", DateTime.Now));
            Configuration = new Configuration(this);
            Outcome = new Outcome(this);
            CurrentPage = Configuration;
        }

        public string FileName { get; set; }

        public string Comments { get; set; }

        public IList<string> Attachments { get; set; }

        public int MaxLogDays { get; set; }

        public IEnumerable<TaskGroup> Groups
        {
            get { return _engine.Groups; }
        }

        public Configuration Configuration { get; private set; }

        public Outcome Outcome { get; private set; }

        public object CurrentPage
        {
            get { return _currentPage; }
            private set
            {
                _currentPage = value;
                OnPropertyChanged("CurrentPage");
            }
        }

        /// <summary>
        /// Runs the selected tasks in the background; the Outcome page follows a successful run.
        /// </summary>
        public Task CollectDiagnostics()
        {
            _engine.OutputZipFile = FileName;
            _engine.Comments = Comments;
            _engine.Attachments = Attachments;
            CurrentPage = "Collecting diagnostics...";
            return Task.Run(() =>
            {
                try
                {
                    _engine.RunTasks(MaxLogDays, (completed, total) =>
                        CurrentPage = string.Format("Collecting diagnostics... {0} of {1} tasks done", completed, total));
                    Outcome.Refresh();
                    CurrentPage = Outcome;
                }
                catch (Exception ex)
                {
                    Log.Error("Collecting diagnostics failed.", ex);
                    CurrentPage = "Collecting diagnostics failed: " + ex.Message;
                }
            });
        }

        /// <summary>
        /// Runs the tasks of the Active Diagnostics category alone.
        /// </summary>
        public void RunActiveDiagnostics()
        {
            foreach (var task in Configuration.Groups.SelectMany(g => g.Tasks))
            {
                task.ShouldExecute = task.CategoryNames.Contains(ActiveDiagnosticsCategory);
            }

            CollectDiagnostics();
        }
    }
}
