/*
 * Gives the final screen of a diagnostics run its fixed captions and support links, and its
 * commands to open the output folder, close the main window, upload the file, or open support
 * pages in the browser. Every file-related member reads the output path from the collector passed
 * to the constructor, so that collector is the one state shared across the class. After the
 * collector writes its file, Refresh must be called so the size and file name shown on screen are
 * recomputed and their bindings notified. A settings flag is also read once at construction.
 */
namespace CYMEVIA.Diagnostics.ViewModel
{
    #region

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;

    using log4net;

    using CYMEVIA.Diagnostics.Model;

    using View;

    using Button = System.Windows.Controls.Button;

    #endregion

    internal class Outcome : ViewModelBase
    {
        #region Captions

        /// <summary>
        /// Static captions hold no instance state and return the same text on every read.
        /// </summary>
        public static string NextStepsCaption
        {
            get { return "Next steps:"; }
        }

        public static string NextStepsText
        {
            get { return "If this computer is connected to the internet, you can upload your diagnostic results directly to TelriLin. You'll need the Case ID of your active support case."; }
        }

        public static string HasSupportCaseText
        {
            get { return "If you have an active support case, you can find the Case ID by looking at the subject line of a support email."; } 
        }

        public static string NoSupportCaseText
        {
            get { return "If you don't have an active support case - start one:"; } 
        }

        public static string NotifySupportText
        {
            get { return "Please inform your support representative in order to confirm your files have been received. Support is not automatically notified when files are waiting."; }
        }

        public static string CreateCaseWarning
        {
            get { return "You must have a case already open with support in order to upload diagnostics. You can find more information on how to open a case and work with support here:"; }
        }

        /// <summary>
        /// Each read builds a new Uri; the two navigation commands below pass its absolute form to
        /// Process.Start.
        /// </summary>
        public static Uri WorkingWithSupportLink
        {
            get { return new Uri("https://support.vendor.example/Success_Center/Working_With_Support"); }
        }

        public static Uri CreateSupportTicketLink
        {
            get { return new Uri("https://customerportal.vendor.example/support/submit-a-ticket/"); }
        }

        public static string WorkingWithSupportText
        {
            get { return "Working with Support"; }
        }

        public static string CreateSupportTicketText
        {
            get { return "Create support ticket"; }
        }

        public static string TitleHeader
        {
            get { return "TITLE"; }
        }

        public static string KbHeader
        {
            get { return "KB"; }
        }
                public static string DescriptionHeader
        {
            get { return "DESCRIPTION"; }
        }

        public static string ResolutionHeader
        {
            get { return "RESOLUTION"; }
        }

        public static string DiscoveredHeader
        {
            get { return "DISCOVERED"; }
        }       

        public static string ExpandHint
        {
            get { return "(Expand for more details)"; }
        }

        public static string SeeKbTextPrefix
        {
            get { return "See KB "; }
        }

        public static string SeeKbTextSuffix
        {
            get { return "."; }
        }

        /// <summary>
        /// Shows only the file name, without its folder.
        /// </summary>
        public string LocationInfo { get { return Path.GetFileName(_godViewModel.FileName); } }
        /// <summary>
        /// Unlike the captions above, these are instance properties, though their values are also
        /// constant.
        /// </summary>
        public string DiagnosticsSuccessCaption { get { return "Diagnostics were successfully generated to file."; } }
        public string OpenFileLocationCaption { get { return "OPEN FILE LOCATION"; } }
        public string FinishCommandCaption { get { return "FINISH"; } }
        public string UploadCommandCaption { get { return "UPLOAD FILES"; } }

        /// <summary>
        /// Stays null until Refresh runs, and is set back to null when the output file does not
        /// exist at that moment.
        /// </summary>
        public string SizeInfo { get; private set; }
        public bool IssuesAnalyzed { get; private set; }
        private static readonly ILog Log = LogManager.GetLogger(typeof(Outcome));
        #endregion

        #region Dignostics Search Issues properties

        public static string IssueAnalysisProgressMessage
        {
            get { return "Searching for known issues..."; }
        }

        private bool _issueAnalysisProgress;

        /// <summary>
        /// The setter raises a change notification so a bound progress indicator updates; it is
        /// private, so only this class can change it.
        /// </summary>
        public bool IssueAnalysisProgress
        {
            get
            {
                return _issueAnalysisProgress;
            }
            private set
            {
                _issueAnalysisProgress = value;
                OnPropertyChanged("IssueAnalysisProgress");
            }
        }
        private bool? _isValidSwId;
        /// <summary>
        /// Name of the application setting read by ReadSendDiagnosticsDemoValue.
        /// </summary>
        private const string SendDiagnosticsDemoKey = "SendDiagnosticsDemo";
        private readonly bool _isSendDiagnosticsDemo;

        #endregion

        #region Commands

        /// <summary>
        /// Each read returns a fresh RelayCommand, and the command parameter is ignored.
        /// </summary>
        public ICommand OpenFileLocationCommand
        {
            get { return new RelayCommand(anything => ShowInFolder()); }
        }

        public ICommand ExitCommand
        {
            // Closes the application's main window rather than any window that hosts this view.
            get { return new RelayCommand(anything => Application.Current.MainWindow.Close()); }
        }

        public ICommand UploadCommand
        {
            get
            {
                // The upload window is modal, so this screen waits until it is closed.
                return new RelayCommand(() =>
                {
                    // The upload window receives the full output path, not the bare file name
                    // shown by LocationInfo.
                    var uploadWindow = new SendDiagnosticsView(_godViewModel.FileName);
                    uploadWindow.ShowDialog();
                });
            }
        }
        public ICommand NavigateToWorkingWithSupport
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Starting a URI opens it with the shell's default handler, normally the
                    // browser.
                    Process.Start(new ProcessStartInfo(WorkingWithSupportLink.AbsoluteUri));
                });
            }
        }

        public ICommand CreateSupportTicket
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Same approach as the link above: the browser receives the absolute URI text.
                    Process.Start(new ProcessStartInfo(CreateSupportTicketLink.AbsoluteUri));
                });
            }
        }
        #endregion

        #region Services

        /// <summary>
        /// The collector is stored without a null check, so Refresh, LocationInfo and the file
        /// commands depend on it being non-null.
        /// </summary>
        public Outcome(DiagnosticsCollector godViewModel)
        {
            _godViewModel = godViewModel;
            _isSendDiagnosticsDemo = ReadSendDiagnosticsDemoValue();
        }

        /// <summary>
        /// Called only from the constructor, so a change to the setting takes effect for the next
        /// Outcome instance.
        /// </summary>
        private bool ReadSendDiagnosticsDemoValue()
        {
            try
            {
                // Both a missing key and non-boolean text give false, after logging the parse
                // error.
                return bool.Parse(System.Configuration.ConfigurationManager.AppSettings[SendDiagnosticsDemoKey]);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Cannot parse value of {0} from config, using default one.", SendDiagnosticsDemoKey), ex);
                return false;
            }
        }

        /// <summary>
        /// For 3,500,000 bytes the loop runs twice: 3,500,000 / 1024 = 3417 (KB), then 3417 / 1024
        /// = 3 (MB), giving "File size: 3 MB".
        /// </summary>
        private static string GetSizeInfo(long fileSize)
        {
            var suffixes = new[] { "B", "KB", "MB", "GB" };

            var suffix = 0;
            var size = fileSize;

            // Division is integral and capped at GB, so 1536 bytes shows as "1 KB" and 5000 GB
            // stays in GB.
            while (size >= 1024 && suffix < suffixes.Length - 1)
            {
                suffix++;
                size /= 1024;
            }

            return string.Format("File size: {0} {1}", size, suffixes[suffix]);
        }

        /// <summary>
        /// Shows the size of the zip just written.
        /// </summary>
        internal void Refresh()
        {
            // Checks that the file exists first, because FileInfo.Length throws for a missing
            // file.
            SizeInfo = File.Exists(_godViewModel.FileName) ? GetSizeInfo(new FileInfo(_godViewModel.FileName).Length) : null;
            // Both notifications are raised by hand: SizeInfo's setter is a plain auto-property,
            // and LocationInfo is computed with no setter that could announce a change.
            OnPropertyChanged("SizeInfo");
            OnPropertyChanged("LocationInfo");
        }

        /// <summary>
        /// Uses the full path from the collector at the moment of the click, so it follows any
        /// later change to FileName.
        /// </summary>
        private void ShowInFolder()
        {
            // The file name goes straight after "/select," so Explorer opens its folder with the
            // file highlighted.
            Process.Start("explorer.exe", "/select," + _godViewModel.FileName);
        }

        #endregion
        /// <summary>
        /// Set only in the constructor; it is the single link between this screen and the
        /// collection run whose output it reports.
        /// </summary>
        private readonly DiagnosticsCollector _godViewModel;

    }
}
