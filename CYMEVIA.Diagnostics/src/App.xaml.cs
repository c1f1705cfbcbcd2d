/*
 * Starts the diagnostics tool either headless or with a window. When any command-line argument is
 * given, it builds a DiagnosticsEngine from the executable's directory, sets the output zip path
 * and log-age limit, optionally narrows the task set, runs the tasks and shuts down. With no
 * arguments it opens MainWindow bound to a DiagnosticsCollector that wraps a new engine. Tasks are
 * selected by setting ShouldExecute on the tasks in engine.Groups before RunTasks is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CYMEVIA.Diagnostics.View;
using CYMEVIA.Diagnostics.ViewModel;
using System.Configuration;

using log4net;
using log4net.Config;

[assembly: XmlConfigurator(Watch = false)]

namespace CYMEVIA.Diagnostics {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    sealed partial class App : Application {
        /// <summary>
        /// Default value of age of input date, when files should be ignored
        /// </summary>
        public const int DefaultIgnoreLogFilesOlderThanDays = 5;

        /// <summary>
        /// Maps each exclusion switch to category names; a task is switched off when any of its
        /// Categories appears in the switch's list. For "-nopend" the list is only logged, since
        /// that switch matches on task description instead.
        /// </summary>
        static readonly Dictionary<string, List<string>> excludeArgs = new Dictionary<string, List<string>>() {
            { "-noad",      new List<string>{ "Active Diagnostics"} },
            { "-nodump",    new List<string>{ "Crash Dumps"} },
            { "-nologs",    new List<string>{ "Log Files"} },
            { "-noconfig",  new List<string>{ "Configuration Files", "Database Configuration and Statistics" } },
            { "-nosys",     new List<string>{ "System Information" } },
            { "-nodb",      new List<string>{ "Database Data", "I confirm gathering of credential data"  } },
            { "-nopend",    new List<string>{ "Pending Windows Updates AD Test" } },
            { "-noncagent", new List<string>{ "Dravovik Files" } }
        };

        static readonly ILog Log = LogManager.GetLogger(typeof(App));

        protected override void OnStartup(StartupEventArgs e) {
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

            // Any argument means headless mode, where args[0] is the output zip path and args[1],
            // if present, is the day count.
            if (e.Args.Length > 0) {
                RunWithoutGui(e.Args);
                Shutdown();
                return;
            }

            // Render with software only when run with the GUI
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            var window = new MainWindow {
                DataContext = new DiagnosticsCollector(CreateDiagnosticsEngine())
            };
            window.Show();
        }

        static DiagnosticsEngine CreateDiagnosticsEngine() {
            var directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var engine = new DiagnosticsEngine(new DirectoryInfo(directory));
            Log.DebugFormat("{0} task groups loaded from {1}", engine.Groups.Count, directory);
            return engine;
        }

        static void RunWithoutGui(string[] args) {
            var engine = CreateDiagnosticsEngine();
            engine.OutputZipFile = args[0];

            int ignoreLogFilesOlderThanDays = DefaultIgnoreLogFilesOlderThanDays;
            // A failed TryParse leaves the out value at 0, so it is reset; for example "abc" gives
            // 0, then 5.
            if (args.Length > 1 && !(int.TryParse(args[1], out ignoreLogFilesOlderThanDays))) {
                ignoreLogFilesOlderThanDays = DefaultIgnoreLogFilesOlderThanDays;
            }

            // Arguments from the third onward select tasks. If any of them starts with "-", all of
            // them are read as exclusion switches, and plain names are then logged as unknown.
            // Otherwise they are read as names to include. With two or fewer arguments, every task
            // keeps its own ShouldExecute value.
            if (args.Length > 2) {
                Log.DebugFormat("Arguments passed: {0}", string.Join(", ", args));
                var taskNamesList = new List<string>(args);
                // Drops the output path and the day count, leaving only the selectors.
                taskNamesList.RemoveRange(0, 2);
                if (taskNamesList.Any(t => t.StartsWith("-"))) {
                    ExcludeCategories(taskNamesList, engine);
                } else {
                    IncludeTasks(taskNamesList, engine);
                }
            }

            string statusMessage = string.Format(
                "Diagnostics will be generated to {0}, ignoring log files older than {1} days.",
                engine.OutputZipFile,
                ignoreLogFilesOlderThanDays
                );
            Log.Info(statusMessage);
            engine.RunTasks(ignoreLogFilesOlderThanDays, null);
        }

        /// <summary>
        /// A task is enabled when its own Description or its group's Description exactly equals a
        /// given name, with case counting. If no name matches, nothing runs.
        /// </summary>
        private static void IncludeTasks(List<string> taskNamesList, DiagnosticsEngine engine) {
            // Disable all first, then only enable the ones to be executed
            engine.Groups.ForEach(x => x.Tasks.ForEach(y => y.ShouldExecute = false));

            var tasks =
                engine.Groups.SelectMany(x =>
                   x.Tasks.Where(task => taskNamesList.Any(y => string.Equals(task.Description, y) || string.Equals(x.Description, y)))
                ).ToList();
            Log.DebugFormat("Tasks to be executed count: {0}", tasks.Count);

            // Enable
            tasks.ForEach(x => x.ShouldExecute = true);
        }

        /// <summary>
        /// Only ever clears ShouldExecute, so a repeated switch changes nothing. Every task is
        /// logged as "Excluded" whether or not it matched.
        /// </summary>
        private static void ExcludeCategories(List<string> taskNamesList, DiagnosticsEngine engine) {
            foreach (var removeTasks in taskNamesList) {
                if (!excludeArgs.ContainsKey(removeTasks)) {
                    Log.WarnFormat("Unknown argument ignored: {0}", removeTasks);
                    continue;
                }
                // no pending
                if (removeTasks == "-nopend") {
                    // Matches case-insensitively on "pending windows" in the description; tasks
                    // with a null Description are left unchanged.
                    engine.Groups.ForEach(x => x.Tasks.ForEach(y => {
                        if (y.Description != null && y.Description.ToLower().Contains("pending windows"))
                            y.ShouldExecute = false;
                        Log.DebugFormat("Excluded: {0}", y.Description);
                    }));
                } else {               // exclude the other categories
                    engine.Groups.ForEach(x => x.Tasks.ForEach(y => {
                        if (y.Categories.Any(c => excludeArgs[removeTasks].Contains(c))) {
                            y.ShouldExecute = false;
                        }
                        Log.DebugFormat("Excluded: {0}", y.Description);
                    }));
                }
                foreach(string removeCategory in excludeArgs[removeTasks]){
                    Log.DebugFormat("Removed category: {0}", removeCategory);
                }
            }
        }
    }
}
