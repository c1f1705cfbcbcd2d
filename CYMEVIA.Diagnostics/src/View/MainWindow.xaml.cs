namespace CYMEVIA.Diagnostics.View
{
    /// <summary>
    /// Shows the collector's current page: Configuration, the progress of a run, then Outcome.
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
