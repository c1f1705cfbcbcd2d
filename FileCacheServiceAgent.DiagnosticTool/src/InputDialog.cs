namespace FileCacheServiceAgent.DiagnosticTool
{
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Asks for the address of the File Cache Service Agent to connect to.
	/// </summary>
	public class InputDialog : Window
	{
		private readonly TextBox _ipAddressTextBox = new TextBox { Text = "127.0.0.1", Margin = new Thickness(5) };

		public InputDialog()
		{
			this.Title = "Connect to File Cache Service Agent";
			this.SizeToContent = SizeToContent.WidthAndHeight;
			this.ResizeMode = ResizeMode.NoResize;
			this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			var okButton = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(5), Padding = new Thickness(10, 2, 10, 2) };
			okButton.Click += delegate
			{
				this.OK = true;
				this.Close();
			};
			var cancelButton = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(5), Padding = new Thickness(10, 2, 10, 2) };
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			buttons.Children.Add(okButton);
			buttons.Children.Add(cancelButton);
			var panel = new StackPanel { Margin = new Thickness(10), MinWidth = 250 };
			panel.Children.Add(new Label { Content = "IP address:" });
			panel.Children.Add(this._ipAddressTextBox);
			panel.Children.Add(buttons);
			this.Content = panel;
		}

		/// <summary>
		/// True when the dialog was closed with OK.
		/// </summary>
		public bool OK { get; private set; }

		public string IpAddress => this._ipAddressTextBox.Text.Trim();

		/// <summary>
		/// True for a loopback address or an address of this machine.
		/// </summary>
		public bool IsLocalIpAddress
		{
			get
			{
				if (!IPAddress.TryParse(this.IpAddress, out IPAddress ip))
					return false;
				if (IPAddress.IsLoopback(ip))
					return true;
				foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
					foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
						if (address.Address.Equals(ip))
							return true;
				return false;
			}
		}
	}
}
