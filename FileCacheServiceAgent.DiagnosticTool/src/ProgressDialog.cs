namespace FileCacheServiceAgent.DiagnosticTool
{
	using System;
	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Options of a progress dialog.
	/// </summary>
	public class ProgressDialogSettings
	{
		/// <summary>
		/// Shows a second line with the text that the work reports.
		/// </summary>
		public static readonly ProgressDialogSettings WithSubLabel = new ProgressDialogSettings { ShowSubLabel = true };

		public bool ShowSubLabel { get; set; }
	}

	/// <summary>
	/// A modal dialog with a label and a running progress bar, shown while work runs on a
	/// BackgroundWorker; it closes when the work ends.
	/// </summary>
	public static class ProgressDialog
	{
		public static void Execute(Window owner, int height, int width, string label, Action<BackgroundWorker> work, ProgressDialogSettings settings)
		{
			Execute(owner, height, width, label, (bw, e) => work(bw), settings);
		}

		public static void Execute(Window owner, int height, int width, string label, Action<BackgroundWorker, DoWorkEventArgs> work, ProgressDialogSettings settings = null)
		{
			var subLabel = new Label { Visibility = settings != null && settings.ShowSubLabel ? Visibility.Visible : Visibility.Collapsed };
			var panel = new StackPanel { Margin = new Thickness(10) };
			panel.Children.Add(new Label { Content = label });
			panel.Children.Add(subLabel);
			panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 15 });
			var dialog = new Window
			{
				Owner = owner,
				Title = label,
				Content = panel,
				MinHeight = height,
				Width = width,
				SizeToContent = SizeToContent.Height,
				ResizeMode = ResizeMode.NoResize,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
			};
			var worker = new BackgroundWorker { WorkerReportsProgress = true };
			worker.DoWork += (sender, e) => work(worker, e);
			worker.ProgressChanged += (sender, e) => subLabel.Content = e.UserState;
			worker.RunWorkerCompleted += (sender, e) => dialog.Close();
			dialog.Loaded += (sender, e) => worker.RunWorkerAsync();
			dialog.ShowDialog();
		}

		/// <summary>
		/// Shows the formatted text under the dialog's label.
		/// </summary>
		public static void Report(BackgroundWorker worker, string format, params object[] args)
		{
			worker.ReportProgress(0, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
		}
	}
}
