namespace CYMEVIA.Diagnostics.View
{
    #region

    using System.Windows;
    using System.Windows.Controls;

    using CYMEVIA.Diagnostics.ViewModel;

    #endregion

    /// <summary>
    /// Upload dialog of a diagnostics zip. The vendor's upload service is not part of the project,
    /// so it shows the file to hand to support with the Case ID.
    /// </summary>
    public class SendDiagnosticsView : Window
    {
        public SendDiagnosticsView(string zipFileName)
        {
            Title = Outcome.NextStepsCaption;
            SizeToContent = SizeToContent.WidthAndHeight;
            var close = new Button { Content = "CLOSE", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (sender, args) => Close();
            var panel = new StackPanel { Margin = new Thickness(12), MaxWidth = 480 };
            panel.Children.Add(new TextBlock { Text = zipFileName, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = Outcome.HasSupportCaseText, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = Outcome.NotifySupportText, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(close);
            Content = panel;
        }
    }
}
