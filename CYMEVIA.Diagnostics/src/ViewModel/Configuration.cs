/*
 * Backs the diagnostics setup screen: it wraps the collector's task groups in selectable view
 * models, groups the tasks by category, and exposes the output file, comments, attachments, issue
 * date and log age limit for binding. Most edits pass straight through to the DiagnosticsCollector
 * given to the constructor, which holds FileName, Comments, Attachments and MaxLogDays. The log
 * age choice and the keep-selection flag are read from the app settings at construction and
 * written back when diagnostics start. RunDiagnostics confirms any overwrite and checks the issue
 * date, then saves or clears the stored task selection through DataSelection, stores both
 * settings, appends the issue date to the comments if one was picked, and hands off to the
 * collector's CollectDiagnostics.
 */
namespace CYMEVIA.Diagnostics.ViewModel
{
    #region 

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;

    using log4net;

    using Microsoft.Win32;

    using CYMEVIA.Diagnostics.Model;
    using CYMEVIA.Diagnostics.View;

    #endregion

    internal class Configuration : ViewModelBase
    {
        /// <summary>
        /// Fallback day count when the setting cannot be parsed, and the lower bound used to pick
        /// an option when the stored value matches none of the choices.
        /// </summary>
        private const int DefaultSkipLogFileDays = 5;
        private const string KeepDataSelectionConfigName = "KeepDataSelection";
        private const string SkipLogFilesOlderThanDaysConfigName = "SkipLogFilesOlderThanDays";

        /// <summary>
        /// Collector that owns the data this screen edits; FileName, Comments, Attachments,
        /// MaxLogDays and Groups are read from or written to it.
        /// </summary>
        private readonly DiagnosticsCollector _godViewModel;
        /// <summary>
        /// Total number of tasks across all groups, set in LoadGroups; together with
        /// _selectedTasksCount it forms Summary.
        /// </summary>
        private int _taskCount;
        private ComboBoxDaysItem _logSkipOption;
        private int _selectedTasksCount;
        private bool _advancedSettings;
        private bool _isAttachmentsSectionExpanded;

        /// <summary>
        /// Nine fixed choices; a saved setting is restored as is only when it equals one of these
        /// Days values.
        /// </summary>
        private readonly List<ComboBoxDaysItem> _logSkipOptions =
            new List<ComboBoxDaysItem>(new[] { 0, 1, 2, 3, 4, 5, 10, 15, 30 }.Select(CreateComboBoxDaysItem));

        /// <summary>
        /// LoadGroups runs first so Groups and Categories exist before binding, and setting
        /// LogSkipOption also pushes its day count to the collector's MaxLogDays. The two date
        /// flags start as false and true so that the first IssueDateTime assignment is absorbed and
        /// the comments stay untouched until the user picks a date.
        /// </summary>
        public Configuration(DiagnosticsCollector godViewModel)
        {
            _godViewModel = godViewModel;
            LoadGroups();
            LogSkipOption = GetLogSkipOption();
            AttachmentsCollection = new System.Collections.ObjectModel.ObservableCollection<string>();
            KeepDataSelection = ReadKeepDataSelectionValue();
            hasDateChanged = false;
            isInitial = true;
        }

        #region Captions

        public string SkipOlderLogsCaption
        {
            get { return "Skip log files older than:"; }
        }

        public string QuickDataFiltersCaption
        {
            get { return "Quick data filters:"; }
        }

        public string SaveDiagnosticsToCaption
        {
            get { return "Save diagnostics to:"; }
        }

        public string CommentsAndAttachmentsExpanderCaption
        {
            get { return "Comments and Attachments (screenshots, PCAP files, SNMP walks)"; }
        }

        public string CommentsCaption
        {
            get { return "Comments:"; }
        }

		public string CalendarCaption
		{
			get { return "Please enter the date and time the issue last occurred (if you have faced one)"; }
		}

		public string AttachmentFilesCaption
        {
            get { return "Attachment files:"; }
        }

        public string AttachFilesButtonCaption
        {
            get { return "ATTACH"; }
        }

        public string DeleteAttachedFilesButtonCaption
        {
            get { return "DELETE"; }
        }

        public string AdvancedOptionsCheckCaption
        {
            get { return "Advanced Data Collection Options"; }
        }

        public string StartDiagnostics
        {
            get { return "START AND SAVE DIAGNOSTICS"; }
        }

        public string ActiveDiagnosticsHint
        {
            get { return "Want to troubleshoot the issue by yourself?"; }
        }

        public string ActiveDiagnosticsCaptionPrefix
        {
            get { return "Try"; }
        }

        public string ActiveDiagnosticsCaptionSuffix
        {
            get { return string.Empty; }
        }

        public string ActiveDiagnosticsCaption
        {
            get { return "TelriLin Active Diagnostics"; }
        }

        public string BrowseCaption
        {
            get { return "BROWSE"; }
        }

        public string KeepDataSelectionCheckboxCaption
        {
            get { return "Keep data selection"; }
        }

        #endregion

        #region Presentation members

        /// <summary>
        /// Example: with 10 tasks in all and 3 whose ShouldExecute is true this yields "Included
        /// data (3 of 10 selected)"; the view is told to refresh it only when a group reports an
        /// ActiveTasksCount change.
        /// </summary>
        public string Summary
        {
            get { return string.Format("Included data ({0} of {1} selected)", _selectedTasksCount, _taskCount); }
        }

        public string AdviseMessage
        {
            get { return "It is highly recommended that you run Diagnostics just after any issue occurs"; }
        }

        /// <summary>
        /// The value lives on the collector; the change notification lets a bound path box show a
        /// name picked in the save dialog.
        /// </summary>
        public string FileName
        {
            get { return _godViewModel.FileName; }
            set
            {
                _godViewModel.FileName = value;
                OnPropertyChanged("FileName");
            }
        }

        public bool IsAttachmentsSectionExpanded
        {
            get { return _isAttachmentsSectionExpanded; }
            set
            {
                _isAttachmentsSectionExpanded = value;
                OnPropertyChanged("IsAttachmentsSectionExpanded");
            }
        }

        /// <summary>
        /// Passes through to the collector and raises no change notification, so text appended in
        /// RunDiagnostics is not pushed back to a bound view.
        /// </summary>
        public string Comments
        {
            get { return _godViewModel.Comments; }
            set { _godViewModel.Comments = value; }
        }

        private DateTime issueDateTime ;
        /// <summary>
        /// The first assignment only sets hasDateChanged and keeps the default DateTime.MinValue;
        /// each later assignment stores the value, clears isInitial and notifies the view. While
        /// isInitial is still true, RunDiagnostics treats the date as not chosen.
        /// </summary>
        public DateTime IssueDateTime
        {
            get { return issueDateTime; }
            set
            {
                if (hasDateChanged)
                {
                    isInitial = false;
                    issueDateTime = value;
                    OnPropertyChanged("IssueDateTime");
                }
                hasDateChanged = true;
            }
        }

        /// <summary>
        /// View-side list of attached paths; AttachFiles and DeleteSelectedAttachments keep it in
        /// step with the collector's Attachments.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> AttachmentsCollection { get; set; }
        
        /// <summary>
        /// Creates an empty list on the collector on first access if it has none, so callers here
        /// never receive null.
        /// </summary>
        private IList<string> Attachments
        {
            get
            {
                return _godViewModel.Attachments ?? (_godViewModel.Attachments = new List<string>());
            }
        }

        public bool AdvancedSettings
        {
            get { return _advancedSettings; }
            set 
            {
                _advancedSettings = value;
                OnPropertyChanged("AdvancedSettings");
            }
        }

        public IList<ComboBoxDaysItem> LogSkipOptions
        {
            get { return _logSkipOptions; }
        }

        /// <summary>
        /// Setting an option also copies its Days to the collector's MaxLogDays, so the collector
        /// tracks the current choice.
        /// </summary>
        public ComboBoxDaysItem LogSkipOption
        {
            get
            {
                return _logSkipOption;
            }
            set
            {
                _logSkipOption = value;
                _godViewModel.MaxLogDays = _logSkipOption.Days;
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Each getter builds a new RelayCommand around its handler; commands written with an
        /// ignored parameter discard whatever the view passes.
        /// </summary>
        public ICommand SelectFileCommand
        {
            get
            {
                return new RelayCommand(anything => GetTargetFileName());
            }
        }

        public ICommand SelectAttachmentCommand
        {
            get
            {
                return new RelayCommand(AttachFiles);
            }
        }

        public ICommand DeleteSelectedAttachmentsCommand
        {
            get
            {
                return new RelayCommand(DeleteSelectedAttachments);
            }
        }

        public ICommand RunActiveDiagnosticsCommand
        {
            get
            {
                return new RelayCommand(anything => _godViewModel.RunActiveDiagnostics());
            }
        }

        public ICommand CollectDiagnosticsCommand
        {
            get
            {
                return new RelayCommand(anything => RunDiagnostics());
            }
        }        

        /// <summary>
        /// The parameter is the clicked item, which may be a single task or a task container.
        /// </summary>
        public ICommand ToggleTaskItemCommand
        {
            get { return new RelayCommand(ToggleTaskItem); }
        }

        #endregion

        #region Services

        /// <summary>
        /// Rebuilds Groups from the collector, subscribes to each wrapper's changes, then counts
        /// all and active tasks and builds Categories. DataSelection.LoadState runs last and can
        /// only clear ShouldExecute on tasks absent from the saved file; the selected count picks
        /// that up only through group_PropertyChanged.
        /// </summary>
        internal void LoadGroups()
        {
            Groups = _godViewModel.Groups.Select(g => new TaskGroupViewModel(g)).ToList();
            foreach (var group in Groups)
            {
                group.PropertyChanged += group_PropertyChanged;
            }
            _taskCount = Groups.SelectMany(g => g.Tasks).Count();
            CountActiveTasks();
            Categories = GetCategories();
            DataSelection.LoadState(Groups.SelectMany(g => g.Tasks));
        }

        /// <summary>
        /// A target of any other type is ignored.
        /// </summary>
        private void ToggleTaskItem(object target)
        {
            var taskViewModel = target as TaskViewModel;
            if (taskViewModel != null)
            {
                taskViewModel.ShouldExecute = !taskViewModel.ShouldExecute;
            }

            var taskContainerViewModel = target as TaskContainerViewModel;
            if (taskContainerViewModel != null)
            {
                // The container's value is nullable: null or false becomes true, and true becomes
                // false.
                taskContainerViewModel.ShouldExecute =
                    !taskContainerViewModel.ShouldExecute.HasValue || !taskContainerViewModel.ShouldExecute.Value;
            }
        }

        public IList<TaskGroupViewModel> Groups { get; private set; }
        public IList<TaskCategoryViewModel> Categories { get; private set; }
        
        public bool KeepDataSelection { get; set; }
        private static readonly ILog Log = LogManager.GetLogger(typeof(Configuration));
        private bool hasDateChanged;
        private bool isInitial;

        /// <summary>
        /// Steps run in order: overwrite confirmation, date check, persisting the selection and
        /// settings, appending the date, then collection. Declining the overwrite exits silently; a
        /// date not earlier than now shows an error and collects nothing. An unset date,
        /// DateTime.MinValue, passes the check.
        /// </summary>
        private void RunDiagnostics()
        {
            if (!File.Exists(FileName) || ConfirmFileOverwrite())
            {
                if (IssueDateTime < DateTime.Now)
                {
                    // Save data selection state
                    if (KeepDataSelection)
                    {
                        DataSelection.SaveState(Groups.SelectMany(g => g.Tasks));
                    }
                    else
                    {
                        // Deleting the saved file means the next LoadGroups leaves each task's
                        // ShouldExecute as the collector set it.
                        DataSelection.ResetState();
                    }

                    SaveKeepDataSelectionValue();
                    SaveSkipLogFilesOlderThanDaysValue();

                    // Only a date the user actually picked is added; for example comments "slow
                    // UI" become "slow UI", a newline, then "Issue last occurred at: " followed by
                    // the date in the current culture's format.
                    if (!isInitial)
                    {
                        Comments += Environment.NewLine + "Issue last occurred at: " + IssueDateTime;
                    }
                    _godViewModel.CollectDiagnostics();
                }
                else
                {
                    MessageBox.Show("Please enter valid date when the issue was reproduced last time.", "Wrong issue occurrence date", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Uses the saved value when it equals one of the options, otherwise the first option of at
        /// least DefaultSkipLogFileDays. Example: a saved 7 has no match and yields the 5-day
        /// option.
        /// </summary>
        private ComboBoxDaysItem GetLogSkipOption()
        {
            var days = ReadSkipLogFilesOlderThanDaysValue();
            return _logSkipOptions.FirstOrDefault(o => o.Days == days)
                   ?? _logSkipOptions.First(o => o.Days >= DefaultSkipLogFileDays);
        }

        /// <summary>
        /// A missing key gives null, which int.Parse rejects; that and any non-numeric value are
        /// logged and replaced by DefaultSkipLogFileDays.
        /// </summary>
        private static int ReadSkipLogFilesOlderThanDaysValue()
        {
            try
            {
                return int.Parse(System.Configuration.ConfigurationManager.AppSettings[SkipLogFilesOlderThanDaysConfigName]);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Cannot parse value of {0} from config, using default one.", SkipLogFilesOlderThanDaysConfigName), ex);
                return DefaultSkipLogFileDays;
            }
        }

        /// <summary>
        /// Writes into the executable's own config file; the key must already exist there, because
        /// a missing key yields null and the resulting exception is only logged.
        /// </summary>
        private void SaveSkipLogFilesOlderThanDaysValue()
        {
            try
            {
                var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                config.AppSettings.Settings[SkipLogFilesOlderThanDaysConfigName].Value = LogSkipOption.Days.ToString();
                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Cannot save value of {0} to config file.", SkipLogFilesOlderThanDaysConfigName), ex);
            }
        }

        /// <summary>
        /// A missing or non-boolean value is logged and treated as false.
        /// </summary>
        private static bool ReadKeepDataSelectionValue()
        {
            try
            {
                return bool.Parse(System.Configuration.ConfigurationManager.AppSettings[KeepDataSelectionConfigName]);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Cannot parse value of {0} from config, using default one.", KeepDataSelectionConfigName), ex);
                return false;
            }
        }

        private void SaveKeepDataSelectionValue()
        {
            try
            {
                var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                config.AppSettings.Settings[KeepDataSelectionConfigName].Value = KeepDataSelection.ToString();
                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Cannot save value of {0} to config file.", KeepDataSelectionConfigName), ex);
            }
        }

        /// <summary>
        /// Owned by the main window so it is modal to it; only Yes lets the run continue.
        /// </summary>
        private bool ConfirmFileOverwrite()
        {
            var dlgResult = MessageBox.Show(Application.Current.MainWindow, string.Format("'{0}' already exists.\r\nDo you want to replace it?", FileName), "Save As",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

            return dlgResult == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Opens in the current target's folder with its name prefilled; cancelling or closing the
        /// dialog leaves FileName unchanged.
        /// </summary>
        private void GetTargetFileName()
        {
            var dlg = new SaveFileDialog { DefaultExt = "zip", Filter = "Zip Files (*.zip)|*.zip|All Files (*.*)|*.*", InitialDirectory = Path.GetDirectoryName(FileName), FileName = FileName };

            var result = dlg.ShowDialog();

            if (result.HasValue && result.Value)
            {
                FileName = dlg.FileName;
            }
        }

        /// <summary>
        /// Several files may be picked; a path already in either list is skipped, so attaching the
        /// same file twice adds it once, and each new path is added to both lists.
        /// </summary>
        private void AttachFiles()
        {
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "All Files (*.*)|*.*",
                InitialDirectory = Path.GetDirectoryName(FileName),
                FileName = FileName
            };

            var result = dlg.ShowDialog();

            if (result.HasValue && result.Value)
            {
                foreach (var fileName in dlg.FileNames.Where(n => !AttachmentsCollection.Contains(n) && !Attachments.Contains(n)))
                {
                    AttachmentsCollection.Add(fileName);
                    Attachments.Add(fileName);
                }
            }
        }

        /// <summary>
        /// The parameter is a list of selected paths; null or an empty list does nothing. Items are
        /// copied to an array before removal so the loop does not enumerate a list the removals
        /// could change, and each one is removed from both lists.
        /// </summary>
        private void DeleteSelectedAttachments(object attachments)
        {
            var list = attachments as System.Collections.IList;
            if (list != null && list.Count == 0)
                return;
            if (list != null)
            {
                foreach (var attachment in list.Cast<string>().ToArray())
                {
                    AttachmentsCollection.Remove(attachment);
                    Attachments.Remove(attachment);
                }
            }
        }

        /// <summary>
        /// A task with several category names appears in each of those categories; categories are
        /// sorted by description, and tasks with no category name go into one extra group appended
        /// after sorting, only when at least one such task exists.
        /// </summary>
        private List<TaskCategoryViewModel> GetCategories()
        {
            var namedCategories = (from t in Groups.SelectMany(g => g.Tasks)
                                    from c in t.CategoryNames
                                    select new Tuple<string, TaskViewModel>(c,t))
                .GroupBy(t => t.Item1)
                .Select(g => new TaskCategoryViewModel(g.Key, g.Select(i => i.Item2)))
                .OrderBy(c => c.Description)
                .ToList();

            var unassigned = Groups.SelectMany(g => g.Tasks).Where(t => t.CategoryNames.Count == 0).ToList();
            if (unassigned.Any())
            {
                namedCategories.Add(new TaskCategoryViewModel("\"Unassigned\" Tasks", unassigned));
            }

            return namedCategories;
        }

        /// <summary>
        /// Only ActiveTasksCount changes trigger a recount and a Summary refresh.
        /// </summary>
        private void group_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ActiveTasksCount")
            {
                CountActiveTasks();
                OnPropertyChanged("Summary");
            }
        }

        private void CountActiveTasks()
        {
            // Sums, per group, the tasks whose ShouldExecute is true; with no groups the result is
            // 0.
            _selectedTasksCount = Groups.Select(g => g.Tasks.Count(t => t.ShouldExecute)).Aggregate(0, (a, b) => a + b);
        }

        private static ComboBoxDaysItem CreateComboBoxDaysItem(int days)
        {
            // 1 gives "1 day", while 0 gives "0 days" and 10 gives "10 days".
            string caption = days == 1 ? "1 day" : string.Format(System.Globalization.CultureInfo.CurrentUICulture, "{0} days", days);
            return new ComboBoxDaysItem(days, caption);
        }

        #endregion
    }
}
