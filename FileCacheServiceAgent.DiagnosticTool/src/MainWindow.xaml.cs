/*
 * Runs a WPF diagnostic window for a file cache service agent: it pings an update service and an
 * administration channel, lists and downloads the service's updates, queues entries to submit, and
 * reads or writes cache configuration. Three one-second System.Timers.Timer instances do the
 * background work: pinging the update service, counting down to an administration reconnect, and
 * polling cache status, configuration and statistics. Their handlers and progress-dialog workers
 * run off the UI thread and change controls through Dispatcher.Invoke. Connect, disconnect and
 * failure paths switch timers and panels together, so any change must keep them paired.
 */
using FileCacheServiceAgent.Administration.Client;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Timers;
using TelriLin.Logging;
using TelriLin.Contracts.Logging;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Globalization;
using System.Windows.Media;
using System.Threading;
using FileCacheServiceAgent.Interface;
using FileCacheServiceAgent.Interface.Client;
using TelriLin.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.DiagnosticTool
{
	public partial class MainWindow : System.Windows.Window, System.IDisposable
	{
		/// <summary>
		/// Polling timer for cache status. CacheStatusCounter queries the service only every few
		/// ticks, counting down _cacheStatusCounter, and it stops the timer while a query runs.
		/// </summary>
		private readonly System.Timers.Timer _cacheStatusTimer;

		/// <summary>
		/// Drives the countdown shown on the administration checkbox before EnableCacheSettings
		/// retries the administration channel; it is enabled only after a failed administration
		/// ping.
		/// </summary>
		private readonly System.Timers.Timer _administrationTimer;

		/// <summary>
		/// Pings the update service once a second while connected. PublicConnect starts it;
		/// PublicDisconnect and a failed ping stop it.
		/// </summary>
		private readonly System.Timers.Timer _availableUpdatesTimer;

		/// <summary>
		/// Ticks left before the next status poll. It is reset to 2 after each poll, so a poll runs
		/// every third tick (about 3 s), and to 5 by EnableCacheSettings, so the first poll after
		/// connecting waits six ticks.
		/// </summary>
		private int _cacheStatusCounter;

		/// <summary>
		/// Seconds shown in the reconnect countdown. AdministrationCounter counts it down to 0 and
		/// resets it to 5 before each retry.
		/// </summary>
		private int _administrationCounter;

		/// <summary>
		/// Address parsed from the connect dialog; it holds IPAddress.None until a parse succeeds.
		/// </summary>
		private System.Net.IPAddress _ip;

		private const int Port = 15000;

		/// <summary>
		/// Set by OnUpdateServiceCounter when a ping reports a cache relocation; the first
		/// successful ping afterwards clears it and re-enables the update and submit panels.
		/// </summary>
		private bool _cachingRelocationInProgress;

		/// <summary>
		/// True once LoadAllAvailableUpdates has run for this connection, so PublicConnect does not
		/// load again. It is cleared on disconnect, on a failed list call and when the
		/// administration channel fails.
		/// </summary>
		private bool _loadedAvailableUpdates;

		/// <summary>
		/// Pending-refresh flag. GetCacheStatistics sets it when the used cache size changes with
		/// auto update on; OnRefresh clears it when it actually reloads. So if the updates tab was
		/// not selected, the reload happens later from OnTabSelectionChanged or
		/// OnAutoUpdateCheckboxChecked.
		/// </summary>
		private bool _loadAvailableUpdates;

		private readonly TelriLin.Contracts.Logging.IMspLog _log;

		/// <summary>
		/// Full list from the last load, kept apart from listView so a search can filter it and
		/// clearing the search box can restore it. It is null until the first load or search.
		/// </summary>
		private System.Collections.Generic.List<UpdateInfo> _availableUpdates;

		/// <summary>
		/// True unless an "admin" command-line argument is given. It decides whether the connect
		/// dialog is shown and whether the submit tab and configuration editing are available.
		/// </summary>
		private readonly bool _adminReadOnly = true;

		/// <summary>
		/// The _current* fields hold the configuration last read from the service.
		/// GetCacheConfiguration writes a text box only when the new value differs from these, so
		/// text being edited survives polls until the service value changes. Disconnect and
		/// administration failures reset them (empty, 0, -1) so the next read refills every box.
		/// </summary>
		private ulong _currentCacheSize;

		private string _currentCacheLocation = string.Empty;

		private string _currentProxy = string.Empty;

		private string _currentSisServerUrl = string.Empty;

		private string _currentApplianceVersion = string.Empty;

		private int _currentLogLevel;

		/// <summary>
		/// Builds the timers and the initial disconnected UI. No service is contacted until
		/// WindowLoaded runs.
		/// </summary>
		public MainWindow()
		{
			// Must run first, because every following line uses controls defined in the XAML.
			this.InitializeComponent();
			this._log = new TelriLin.Logging.MspLogT<MspLogTypeFileCacheServiceAgentDiagnosticTool>();
			this._administrationCounter = 5;
			// All three timers tick every 1000 ms and start disabled, the System.Timers.Timer
			// default; connect logic enables them. Their Elapsed handlers run on thread-pool
			// threads.
			this._administrationTimer = new System.Timers.Timer(1000.0);
			this._administrationTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.AdministrationCounter);
			this._cacheStatusCounter = 2;
			this._cacheStatusTimer = new System.Timers.Timer(1000.0);
			this._cacheStatusTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.CacheStatusCounter);
			this._availableUpdatesTimer = new System.Timers.Timer(1000.0);
			this._availableUpdatesTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnUpdateServiceCounter);
			// Starts disconnected: there is nothing to disconnect, cache settings are hidden, and
			// the update and submit panels stay disabled until a connection succeeds.
			this.DisconnectMenuItem.IsEnabled = false;
			this.CacheSettingsTabItem.Visibility = System.Windows.Visibility.Hidden;
			this.InitAvailableUpdates();
			this.DisableSubmit();
			// GetCommandLineArgs includes the program path as its first element. Any element equal
			// to "admin" ignoring case switches to full administration mode, so "ADMIN" works too.
			// The readonly field may be assigned here because this is the constructor.
			string[] commandLineArgs = System.Environment.GetCommandLineArgs();
			for (int i = 0; i < commandLineArgs.Length; i++)
			{
				string arg = commandLineArgs[i];
				if (string.Compare(arg, "admin", System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					this._adminReadOnly = false;
					break;
				}
			}
			if (this._adminReadOnly)
			{
				this.ReadOnlyAdministrator();
			}
		}

		/// <summary>
		/// Connects automatically once the window has loaded. In read-only mode
		/// OnConnectMenuItemClick skips the dialog and uses the InputDialog's own IpAddress and
		/// IsLocalIpAddress.
		/// </summary>
		private void WindowLoaded(object sender, System.Windows.RoutedEventArgs e)
		{
			this.OnConnectMenuItemClick(null, null);
		}

		private void WindowClosed(object sender, System.EventArgs e)
		{
			// Closing the main window ends the whole application.
			System.Windows.Application.Current.Shutdown();
		}

		/// <summary>
		/// Keeps both update-service panels disabled until a list has been loaded or a ping
		/// succeeds after a relocation.
		/// </summary>
		private void InitAvailableUpdates()
		{
			this.updateServicePanel.IsEnabled = false;
			this.updateServicePanel2.IsEnabled = false;
		}

		/// <summary>
		/// Elapsed handler of _availableUpdatesTimer, running on a pool thread each second while
		/// connected, with a fresh UpdateService client for every ping. A success after a
		/// relocation restores the UI and reloads. A CachingRelocationException keeps the timer
		/// running but locks the panels. Any other exception stops the timer and disconnects.
		/// </summary>
		private void OnUpdateServiceCounter(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IUpdateService updateService = new FileCacheServiceAgent.Interface.Client.UpdateService(new TelriLin.Logging.MspLogT<TelriLin.Contracts.Logging.MspLogTypeFileCacheServiceAgent>());
				updateService.Hello();
				// Only the first good ping after a relocation restores the UI; later ones do
				// nothing.
				if (this._cachingRelocationInProgress)
				{
					this._cachingRelocationInProgress = false;
					this.Dispatcher.Invoke(new System.Action(delegate
					{
						this.status.Content = "Connected to File Cache Service Agent";
						this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
						this.updateServicePanel.IsEnabled = true;
						this.updateServicePanel2.IsEnabled = true;
						this.listView.IsEnabled = true;
						this.downloadButton.IsEnabled = false;
						// OnRefresh reloads only when the available updates tab is selected.
						this.OnRefresh(null, null);
						this.EnableSubmit();
					}));
				}
			}
			catch (CachingRelocationException ex)
			{
				// The timer stays enabled, so the ping repeats each second until the relocation
				// ends.
				this._cachingRelocationInProgress = true;
				this._log.Debug(ex);
				this.Dispatcher.Invoke(new System.Action(delegate
				{
					this.updateServicePanel.IsEnabled = false;
					this.updateServicePanel2.IsEnabled = false;
					this.listView.IsEnabled = false;
					this.listView.Items.Clear();
					this.totalUpdatesLabel.Content = "";
					this.DisableSubmit();
					this.status.Content = "Cache relocation is in progress";
					this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
				}));
			}
			catch (System.Exception error)
			{
				this._log.Error(error);
				this.Dispatcher.Invoke(new System.Action(delegate
				{
					// PublicDisconnect blanks the status and sets a white indicator, so the loss
					// message must be written after it or it would be wiped.
					this._availableUpdatesTimer.Enabled = false;
					this.PublicDisconnect();
					this.status.Content = "Lost connection to File Cache Service Agent";
					this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				}));
			}
		}

		/// <summary>
		/// Reloads only while the available updates tab is selected; clearing _loadAvailableUpdates
		/// marks any pending auto refresh as done. Code paths call it with null arguments, as does
		/// the refresh button.
		/// </summary>
		private void OnRefresh(object sender, System.Windows.RoutedEventArgs e)
		{
			if (this.AvailableUpdatesTabItem.IsSelected)
			{
				this._loadAvailableUpdates = false;
				this.LoadAllAvailableUpdates();
			}
		}

		/// <summary>
		/// Parses the chosen address and shows the cache settings tab only for a local address
		/// whose administration channel answers; then it pings the update service. The window
		/// counts as connected if either service answered. The administration channel answering
		/// alone means the service has no configuration yet, so the cache settings tab is selected.
		/// </summary>
		private void OnConnectMenuItemClick(object sender, System.Windows.RoutedEventArgs e)
		{
			InputDialog inputDialog = new InputDialog();
			if (!this._adminReadOnly)
			{
				inputDialog.Owner = this;
				inputDialog.ShowDialog();
				if (!inputDialog.OK)
				{
					return;
				}
			}
			// Automatic refresh is offered only for a local address; it is triggered by the
			// statistics polling that EnableCacheSettings starts on the local path.
			if (inputDialog.IsLocalIpAddress)
			{
				this.autoUpdateCheckbox.IsChecked = true;
				this.autoUpdateCheckbox.IsEnabled = true;
			}
			else
			{
				this.autoUpdateCheckbox.IsChecked = false;
				this.autoUpdateCheckbox.IsEnabled = false;
			}
			this._ip = System.Net.IPAddress.None;
			try
			{
				// A parse failure reports the error and leaves the window disconnected, with no
				// service contacted.
				this._ip = System.Net.IPAddress.Parse(inputDialog.IpAddress);
			}
			catch (System.Exception error)
			{
				this._log.Error("Invalid ip address");
				this._log.Error(error);
				this.status.Content = "Invalid ip address";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			bool cacheSettingsEnabled = false;
			if (inputDialog.IsLocalIpAddress)
			{
				this.CacheSettingsTabItem.Visibility = System.Windows.Visibility.Visible;
				// EnableCacheSettings starts the status poll on success or the reconnect countdown
				// on failure. On failure the DisableCacheSettings call right after stops that
				// countdown again.
				cacheSettingsEnabled = this.EnableCacheSettings();
				if (!cacheSettingsEnabled)
				{
					this.CacheSettingsTabItem.Visibility = System.Windows.Visibility.Hidden;
					this.DisableCacheSettings();
				}
			}
			else
			{
				this.CacheSettingsTabItem.Visibility = System.Windows.Visibility.Hidden;
				this.DisableCacheSettings();
			}
			// Runs whether or not the administration channel answered. On its own failure
			// PublicConnect has already set a red status, unless a relocation is in progress, in
			// which case it only starts the ping timer.
			bool connected = this.PublicConnect();
			if (connected || cacheSettingsEnabled)
			{
				this.Title = "File Cache Service Agent Diagnose Application. Connected to " + inputDialog.IpAddress;
				this.ConnectMenuItem.IsEnabled = false;
				this.DisconnectMenuItem.IsEnabled = true;
				// Replaces whatever status PublicConnect left when only the administration channel
				// answered.
				if (cacheSettingsEnabled && !connected)
				{
					this.status.Content = "Connected to File Cache Service Agent. Service is not configured yet.";
					this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
					this.CacheSettingsTabItem.IsSelected = true;
				}
			}
		}

		/// <summary>
		/// Returns the window to its start state. The _current* fields are reset here because
		/// DisableCacheSettings leaves them, so the next configuration read rewrites every box.
		/// </summary>
		private void OnDisconnectMenuItem(object sender, System.Windows.RoutedEventArgs e)
		{
			this.Title = "File Cache Service Agent Diagnose Application.";
			this.PublicDisconnect();
			this.CacheSettingsTabItem.Visibility = System.Windows.Visibility.Hidden;
			// Selecting the updates tab keeps the now hidden cache settings tab from staying
			// selected.
			this.AvailableUpdatesTabItem.IsSelected = true;
			this.DisableCacheSettings();
			this.ConnectMenuItem.IsEnabled = true;
			this.DisconnectMenuItem.IsEnabled = false;
			this._currentCacheLocation = string.Empty;
			this._currentProxy = string.Empty;
			this._currentSisServerUrl = string.Empty;
			this._currentApplianceVersion = string.Empty;
			this._currentCacheSize = 0uL;
			this._currentLogLevel = -1;
		}

		/// <summary>
		/// Pings the update service. On success it turns on the update and submit side: green
		/// status, first load of the updates list if its tab is selected and not yet loaded, a
		/// fresh submit form and the ping timer. It returns false on any exception. For a
		/// relocation it still starts the ping timer, whose handler then locks the panels and waits
		/// for the relocation to end. GetCacheStatus also calls it when caching is switched on.
		/// </summary>
		private bool PublicConnect()
		{
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IUpdateService updateService = new FileCacheServiceAgent.Interface.Client.UpdateService(new TelriLin.Logging.MspLogT<TelriLin.Contracts.Logging.MspLogTypeFileCacheServiceAgent>());
				updateService.Hello();
			}
			catch (CachingRelocationException ex)
			{
				this._log.Debug(ex);
				this._availableUpdatesTimer.Enabled = true;
				return false;
			}
			catch (System.Exception error)
			{
				this._log.Error(error);
				this.status.Content = "Couldn't connect to File Cache Service Agent";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return false;
			}
			this.status.Content = "Connected to File Cache Service Agent";
			this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
			// Download stays disabled until a list item is selected.
			this.downloadButton.IsEnabled = false;
			// Loads once per connection; PublicDisconnect clears _loadedAvailableUpdates so the
			// next connect loads again.
			if (this.AvailableUpdatesTabItem.IsSelected && !this._loadedAvailableUpdates)
			{
				this.LoadAllAvailableUpdates();
			}
			this.EnableSubmit();
			this._availableUpdatesTimer.Enabled = true;
			this.ConnectMenuItem.IsEnabled = false;
			this.DisconnectMenuItem.IsEnabled = true;
			return true;
		}

		/// <summary>
		/// Stops pinging and clears the update and submit sides, including the search, but leaves
		/// the administration timers and cache settings alone; callers handle those. The status
		/// goes blank with a white indicator, so callers that want a message set it afterwards.
		/// </summary>
		private void PublicDisconnect()
		{
			this._loadedAvailableUpdates = false;
			this._availableUpdatesTimer.Enabled = false;
			this.updateServicePanel.IsEnabled = false;
			this.updateServicePanel2.IsEnabled = false;
			this.DisconnectMenuItem.IsEnabled = false;
			this.ConnectMenuItem.IsEnabled = true;
			this.listView.IsEnabled = false;
			this.listView.Items.Clear();
			this.totalUpdatesLabel.Content = "";
			this.searchTextBox.Text = string.Empty;
			this.searchResultLabel.Content = string.Empty;
			this.DisableSubmit();
			this.status.Content = "";
			this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
		}

		/// <summary>
		/// Inside a progress dialog worker, it fetches the list of update ids, then makes one
		/// DownloadInfo call per id, building _availableUpdates from entries whose
		/// "isupdatepresent" value is "true" in any case. Dispatcher.Invoke blocks until the UI
		/// thread has run each action. A failed list call ends the load with a red status; a failed
		/// DownloadInfo only skips that id and the load goes on.
		/// </summary>
		private void LoadAllAvailableUpdates()
		{
			ProgressDialog.Execute(this, 75, 300, "Loading available updates", delegate(System.ComponentModel.BackgroundWorker bw)
			{
				// Empties the list first, so a failed load leaves no stale rows.
				this.Dispatcher.Invoke(new System.Action(() =>
				{
					listView.Items.Clear();
					totalUpdatesLabel.Content = "";
				}));
				List<string> updates;
				try
				{
					TelriLin.Contracts.FileCacheServiceAgent.IUpdateService updateService = new FileCacheServiceAgent.Interface.Client.UpdateService(
						new TelriLin.Logging.MspLogT<TelriLin.Contracts.Logging.MspLogTypeFileCacheServiceAgent>()
					);
					updates = updateService.ListAllUpdates();
				}
				catch (System.Exception ex)
				{
					_log.Error("Couldn't call IUpdateService.ListAllUpdates()");
					_log.Error(ex);

					Dispatcher.Invoke(new System.Action(() =>
					{
						status.Content = "Couldn't get list of all updates from File Cache Service Agent";
						statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
					}));
					_loadedAvailableUpdates = false;
					return;
				}

				// A new list makes the old search result meaningless, so the search box and its
				// label are cleared.
				Dispatcher.Invoke(new System.Action(() =>
				{
					searchResultLabel.Content = string.Empty;
					searchTextBox.Text = string.Empty;
				}));

				int loadedCount = 0;
				long totalSizeInBytes = 0;

				_availableUpdates = new List<UpdateInfo>();

				foreach (string update in updates)
				{
					// Reports before each id. With 40 ids and none skipped, the first report reads
					// 0/40 and the last 39/40. loadedCount counts only kept entries, so the first
					// number lags when ids are skipped.
					ProgressDialog.Report(bw, "Retrieving informaton for update {0}/{1}",
						loadedCount,
						updates.Count
					);

					// Adds 5 ms per id, e.g. at least 2 s for 400 ids.
					System.Threading.Thread.Sleep(5);

					try
					{
						TelriLin.Contracts.FileCacheServiceAgent.IUpdateService updateService = new FileCacheServiceAgent.Interface.Client.UpdateService(
							new TelriLin.Logging.MspLogT<TelriLin.Contracts.Logging.MspLogTypeFileCacheServiceAgent>()
						);
						var info = updateService.DownloadInfo(update);

						// Only entries the service marks as present are kept; the others still
						// count in updates.Count for the summary.
						if (string.Compare(info["isupdatepresent"], "true", System.StringComparison.OrdinalIgnoreCase) == 0)
						{
							var ui = new UpdateInfo(++loadedCount, info);
							_availableUpdates.Add(ui);
							try
							{
								// A size that does not parse as long keeps the entry in the list
								// but leaves it out of the total.
								totalSizeInBytes = totalSizeInBytes + long.Parse(ui.SizeInBytes);
							}
							catch (System.Exception ex)
							{
								_log.ErrorFormat("Couldn't convert string sizeinbytes to ulong");
								_log.Error(ex);
							}
						}
					}
					catch (System.Exception ex)
					{
						_log.ErrorFormat("Couldn't call IUpdateService.DownloadInfo() for {0}", update);
						_log.Error(ex);

						Dispatcher.Invoke(new System.Action(() =>
						{
							status.Content = "Couldn't get update " + update + " information";
							statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
						}));
					}
				}

				// Renumbers the kept entries 1..n in list order and adds them on the UI thread one
				// at a time; loadedCount ends equal to _availableUpdates.Count.
				loadedCount = 0;
				foreach (UpdateInfo ui in _availableUpdates)
				{
					ui.Count = (++loadedCount).ToString(System.Globalization.CultureInfo.InvariantCulture);
					// Each lambda captures its own ui, because foreach declares a fresh loop
					// variable per iteration.
					Dispatcher.Invoke(new System.Action(() =>
					{
						listView.Items.Add(ui);
					}));
				}

				// Worked example: 3,221,225,472 bytes / 1,048,576 = 3,072 MB, and / 1,024 = 3 GB,
				// shown as "3.000". The "###,##0.000" format groups thousands, so 1536.25 GB shows
				// as "1,536.250".
				decimal totalSizeInMBs = ((decimal)totalSizeInBytes) / (1024 * 1024);
				decimal sizeInGBs = totalSizeInMBs / 1024;

				Dispatcher.Invoke(new System.Action(() =>
				{
					ResizeListViewColumnsToContent(listView);
					// For example: "Update Service has 10 updates. Retrieved information for 7
					// updates using 3.000 GB" when 3 ids were skipped or failed.
					totalUpdatesLabel.Content =
						"Update Service has " + updates.Count.ToString(
							System.Globalization.CultureInfo.InvariantCulture
						)
						+ " updates. Retrieved information for " + loadedCount.ToString()
						+ " updates using " + sizeInGBs.ToString("###,##0.000", System.Globalization.CultureInfo.InvariantCulture)
						+ " GB";
					updateServicePanel.IsEnabled = true;
					updateServicePanel2.IsEnabled = true;
					listView.IsEnabled = true;
				}));

			}, ProgressDialogSettings.WithSubLabel);

			// Marks this connection as loaded once Execute returns, so PublicConnect does not
			// start another load.
			_loadedAvailableUpdates = true;
		}

		/// <summary>
		/// Makes each GridView column fit its current content. WPF sizes an auto column (Width NaN)
		/// only once, and setting NaN on a column that is already NaN changes nothing. So the width
		/// is first pinned to ActualWidth and then set back to NaN, which forces a new measure.
		/// Fixed-width columns become auto-sized too. The sender must be a ListView; if its View is
		/// not a GridView, nothing happens.
		/// </summary>
		private static void ResizeListViewColumnsToContent(object sender)
		{
			var gv = ((System.Windows.Controls.ListView)sender).View as System.Windows.Controls.GridView;
			if (gv != null)
			{
				foreach (System.Windows.Controls.GridViewColumn gvc in gv.Columns)
				{
					if (System.Double.IsNaN(gvc.Width))
					{
						gvc.Width = gvc.ActualWidth;
					}

					gvc.Width = Double.NaN;
				}
			}
		}

		/// <summary>
		/// Enables Download on any selection change, including one that clears the selection;
		/// OnDownload checks for null itself.
		/// </summary>
		private void OnListViewSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			downloadButton.IsEnabled = true;
		}

		/// <summary>
		/// Downloads the selected update into the process's current directory in a progress dialog
		/// worker. Presence, the current directory and a size that parses as long are checked
		/// before the worker starts, so bad input is reported on the UI thread without a service
		/// call.
		/// </summary>
		private void OnDownload(object sender, System.Windows.RoutedEventArgs e)
		{
			UpdateInfo ui = (UpdateInfo)listView.SelectedItem;

			if (ui == null)
			{
				status.Content = "No update is selected for download";
				statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}

			if (!ui.UpdatePresent)
			{
				status.Content = "Update is not available for download";
				statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}

			string destination;
			try
			{
				destination = System.IO.Directory.GetCurrentDirectory();
			}
			catch (System.Exception error)
			{
				this._log.Error(error);
				this.status.Content = "Couldn't retrieve current directory";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}

			long sizeInBytes;
			try
			{
				sizeInBytes = long.Parse(ui.SizeInBytes);
			}
			catch (System.Exception error)
			{
				this._log.Error(error);
				this.status.Content = "Couldn't convert SizeInBytes to long";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}

			ProgressDialog.Execute(
				this,
				60,
				300,
				"Downloading update...",
				(System.ComponentModel.BackgroundWorker bw, System.ComponentModel.DoWorkEventArgs we) =>
				{
					TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus sendResult;

					try
					{
						TelriLin.Contracts.FileCacheServiceAgent.IUpdateService updateService = new FileCacheServiceAgent.Interface.Client.UpdateService(
						new TelriLin.Logging.MspLogT<TelriLin.Contracts.Logging.MspLogTypeFileCacheServiceAgent>());

						// destination is passed by ref, so the service can change it; the success
						// message shows the value it returns.
						sendResult = updateService.Download(ui.Uuid, ui.CachedLocation, ui.Filename, sizeInBytes, ui.Checksum, ref destination);
					}
					catch (System.Exception ex)
					{
						_log.Error(ex);
						Dispatcher.Invoke(new System.Action(() =>
						{
							this.status.Content = "Download failed. " + ex.Message;
							this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
						}));
						return;
					}

					// Each listed failure status maps to its own red message. Success is green and
					// names the folder. An unlisted value leaves the status as it was.
					switch (sendResult)
					{
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.CannotDeleteExistingFile:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Download failed. CannotDeleteExistingFile";
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
							}));
							break;
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.DestinationNotAvailable:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Download failed. DestinationNotAvailable";
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
							}));
							break;
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.CachingRelocationInProgress:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Download failed. CachingRelocationInProgress";
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
							}));
							break;
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.NeededFileIsUpdating:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Download failed. NeededFileIsUpdating";
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
							}));
							break;
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.InvalidCacheLocation:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Download failed. InvalidCacheLocation";
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
							}));
							break;
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.ProbeCacheLocationNotPresent:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Download failed. ProbeCacheLocationNotPresent";
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
							}));
							break;
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.Failed:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Download failed.";
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
							}));
							break;
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.FailedChecksum:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Download failed checksum.";
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
							}));
							break;
						case TelriLin.Contracts.FileCacheServiceAgent.DownloadStatus.Success:
							Dispatcher.Invoke(new System.Action(() =>
							{
								status.Content = "Downloaded to " + destination;
								statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
							}));
							break;
						default:
							break;
					}
				});
		}

		/// <summary>
		/// With an empty box, the full loaded list is restored and renumbered; otherwise Search
		/// filters it and the count goes into the label. It runs on every key release, so each
		/// keystroke filters again.
		/// </summary>
		private void OnSearchTextBoxKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (string.IsNullOrEmpty(this.searchTextBox.Text))
			{
				this.searchResultLabel.Content = string.Empty;
				this.listView.Items.Clear();
				int count = 0;
				// Before any list has been loaded there is nothing to restore.
				foreach (UpdateInfo update in this._availableUpdates ?? new System.Collections.Generic.List<UpdateInfo>())
				{
					count++;
					update.Count = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
					this.listView.Items.Add(update);
				}
				MainWindow.ResizeListViewColumnsToContent(this.listView);
				return;
			}
			int found = this.Search();
			this.searchResultLabel.Content = "Found " + found.ToString(System.Globalization.CultureInfo.InvariantCulture) + " updates";
		}

		/// <summary>
		/// Matches the trimmed box text as a substring of each update's Name or KBs, with both
		/// sides lower-cased using the invariant culture. For example, "kb50" matches KBs "KB5001
		/// KB5002". Matches are renumbered 1..n. With no match, the list keeps its previous rows
		/// and only the label reports 0.
		/// </summary>
		private int Search()
		{
			string searchText = this.searchTextBox.Text.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			searchText = searchText.Trim();
			// Whitespace-only text returns 0 without touching the list.
			if (string.IsNullOrEmpty(searchText))
			{
				return 0;
			}
			// Before any load, the current list rows become the search source.
			if (this._availableUpdates == null)
			{
				this._availableUpdates = new System.Collections.Generic.List<UpdateInfo>();
				foreach (UpdateInfo item in this.listView.Items)
				{
					this._availableUpdates.Add(item);
				}
			}
			int found = 0;
			System.Collections.Generic.IList<UpdateInfo> matches = new System.Collections.Generic.List<UpdateInfo>();
			foreach (UpdateInfo update in this._availableUpdates)
			{
				string name = update.Name.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				string kbs = update.KBs.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				if (name.Contains(searchText) || kbs.Contains(searchText))
				{
					found++;
					matches.Add(update);
				}
			}
			// The list is replaced only when something matched.
			if (matches.Count > 0)
			{
				this.listView.Items.Clear();
				int count = 0;
				foreach (UpdateInfo match in matches)
				{
					count++;
					match.Count = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
					this.listView.Items.Add(match);
				}
				MainWindow.ResizeListViewColumnsToContent(this.listView);
			}
			return found;
		}

		/// <summary>
		/// Runs a pending auto refresh when the user switches to the updates tab. This and the
		/// checkbox handler both need _loadAvailableUpdates, which only GetCacheStatistics sets,
		/// and a checked auto-update box.
		/// </summary>
		private void OnTabSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (this._loadAvailableUpdates && this.AvailableUpdatesTabItem.IsSelected && this.autoUpdateCheckbox.IsChecked == true)
			{
				this.OnRefresh(null, null);
			}
		}

		/// <summary>
		/// Runs a refresh that is still pending when the box is checked while the updates tab is
		/// selected.
		/// </summary>
		private void OnAutoUpdateCheckboxChecked(object sender, System.Windows.RoutedEventArgs e)
		{
			if (this.autoUpdateCheckbox.IsChecked == true && this._loadAvailableUpdates && this.AvailableUpdatesTabItem.IsSelected)
			{
				this.OnRefresh(null, null);
			}
		}

		/// <summary>
		/// Locks the whole submit side and drops any queued items. It is called on start,
		/// disconnect and relocation, so unsent items are discarded at those points.
		/// </summary>
		private void DisableSubmit()
		{
			this.submitPanel.IsEnabled = false;
			this.submitPanel2.IsEnabled = false;
			this.submitListView.IsEnabled = false;
			this.submitDeleteButton.IsEnabled = false;
			this.submitButton.IsEnabled = false;
			this.submitRecacheButton.IsEnabled = false;
			this.submitClearButton.IsEnabled = false;
			this.submitListView.Items.Clear();
		}

		/// <summary>
		/// Only the panels and the list are enabled. The submit, delete, re-cache and clear buttons
		/// stay disabled until items are added or selected.
		/// </summary>
		private void EnableSubmit()
		{
			this.submitPanel.IsEnabled = true;
			this.submitPanel2.IsEnabled = true;
			this.submitListView.IsEnabled = true;
			this.NewSubmit();
		}

		/// <summary>
		/// Clears the form and proposes a new random GUID as the UUID, so each new entry starts
		/// with a UUID.
		/// </summary>
		private void NewSubmit()
		{
			this.submitUUIDTextBox.Text = "";
			this.submitURLTextBox.Text = "";
			this.submitNameTextBox.Text = "";
			this.submitVersionTextBox.Text = "";
			this.submitArchitectureTextBox.Text = "";
			this.submitLanguageTextBox.Text = "";
			this.submitFilenameTextBox.Text = "";
			this.submitSizeInBytesTextBox.Text = "";
			this.submitKBsTextBox.Text = "";
			this.submitUUIDTextBox.Text = System.Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Queues the form as a SubmitInfo. Only UUID and URL are required; the other fields go as
		/// typed, including an unchecked size string. The number is the list count plus one, e.g. 3
		/// when two items are queued.
		/// </summary>
		private void OnSubmitAdd(object sender, System.Windows.RoutedEventArgs e)
		{
			string uuid = this.submitUUIDTextBox.Text;
			if (string.IsNullOrEmpty(uuid))
			{
				this.status.Content = "Invalid UUID";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			string url = this.submitURLTextBox.Text;
			if (string.IsNullOrEmpty(url))
			{
				this.status.Content = "Invalid URL";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			string sizeInBytes = this.submitSizeInBytesTextBox.Text;
			string filename = this.submitFilenameTextBox.Text;
			SubmitInfo item = new SubmitInfo(this.submitListView.Items.Count + 1)
			{
				UUID = uuid,
				URL = url,
				Filename = filename,
				SizeNeededInBytes = sizeInBytes,
				Name = this.submitNameTextBox.Text,
				Kbs = this.submitKBsTextBox.Text,
				Version = this.submitVersionTextBox.Text,
				Architecture = this.submitArchitectureTextBox.Text,
				Language = this.submitLanguageTextBox.Text,
				Recache = this.submitRecacheCheckbox.IsChecked.Value,
				isPatchFile = this.submitIsPatchFileCheckbox.IsChecked.Value
			};
			this.submitListView.Items.Add(item);
			this.submitButton.IsEnabled = true;
			this.submitClearButton.IsEnabled = true;
			this.NewSubmit();
		}

		private void OnSubmitListViewSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Delete and re-cache act on the selected item, so they are enabled only while there
			// is a selection.
			this.submitDeleteButton.IsEnabled = this.submitListView.SelectedItem != null;
			this.submitRecacheButton.IsEnabled = this.submitListView.SelectedItem != null;
		}

		private void OnSubmitRecache(object sender, System.Windows.RoutedEventArgs e)
		{
			// The Toggle and Delete buttons are enabled only while an item is selected, so
			// SelectedItem is not null here.
			SubmitInfo submitInfo = (SubmitInfo)this.submitListView.SelectedItem;
			submitInfo.Recache = !submitInfo.Recache;
			// Items.Refresh re-reads the items so the toggled Recache value shows.
			this.submitListView.Items.Refresh();
		}

		private void OnSubmitDelete(object sender, System.Windows.RoutedEventArgs e)
		{
			SubmitInfo submitInfo = (SubmitInfo)this.submitListView.SelectedItem;
			this.submitListView.Items.Remove(submitInfo);
			// The removed item was the selection, so both selection buttons go off; Submit goes
			// off once the list is empty.
			this.submitDeleteButton.IsEnabled = false;
			this.submitRecacheButton.IsEnabled = false;
			if (this.submitListView.Items.Count <= 0)
			{
				this.submitButton.IsEnabled = false;
			}
		}

		/// <summary>
		/// Sends each queued item with its own UpdateService.Submit call. Sent items are collected
		/// and removed after the loop, because an ItemCollection cannot change while it is being
		/// enumerated; failed items stay queued for another try. The closing green "Sent N" status
		/// replaces any error status from the loop; the failures remain in the log.
		/// </summary>
		private void OnSubmit(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Collections.Generic.List<SubmitInfo> submitted = new System.Collections.Generic.List<SubmitInfo>();
			foreach (SubmitInfo submitInfo in this.submitListView.Items)
			{
				try
				{
					TelriLin.Contracts.FileCacheServiceAgent.IUpdateService updateService = new FileCacheServiceAgent.Interface.Client.UpdateService(
						new TelriLin.Logging.MspLogT<TelriLin.Contracts.Logging.MspLogTypeFileCacheServiceAgent>());
					updateService.Submit(submitInfo.UUID, submitInfo.URL, submitInfo.Filename, submitInfo.Name, submitInfo.SizeNeededInBytes, submitInfo.Kbs, submitInfo.Version, submitInfo.Architecture, submitInfo.Language, submitInfo.Recache, submitInfo.isPatchFile);
					submitted.Add(submitInfo);
				}
				catch (System.Exception error)
				{
					this._log.Error("Couldn't call UpdateService.Submit()");
					this._log.Error(error);
					this.status.Content = "Couldn't sent submit items. Exception occured.";
					this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				}
			}
			foreach (SubmitInfo submittedInfo in submitted)
			{
				this.submitListView.Items.Remove(submittedInfo);
			}
			// Buttons are recomputed from what is left: Submit and Clear come back only if some
			// items failed.
			this.submitButton.IsEnabled = false;
			this.submitDeleteButton.IsEnabled = false;
			this.submitRecacheButton.IsEnabled = false;
			if (this.submitListView.Items.Count > 0)
			{
				this.submitButton.IsEnabled = true;
				this.submitClearButton.IsEnabled = true;
			}
			this.status.Content = "Sent " + submitted.Count.ToString() + " submit items";
			this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
		}

		/// <summary>
		/// Inside a progress dialog worker, it searches the local Windows Update Agent (WUApiLib
		/// COM API) online for updates that are not installed. Each result is queued as a
		/// SubmitInfo with its update id, title, size, KB list and a download URL. A failed search
		/// ends the scan with a red status. A failed URL lookup is only logged, and the update is
		/// queued with whatever URL was found, possibly empty.
		/// </summary>
		private void OnUpdatesScan(object sender, System.Windows.RoutedEventArgs e)
		{
			ProgressDialog.Execute(this, 60, 300, "Scanning for updates...", delegate(System.ComponentModel.BackgroundWorker bw, System.ComponentModel.DoWorkEventArgs we)
			{
				WUApiLib.UpdateSessionClass updateSession = new WUApiLib.UpdateSessionClass();
				updateSession.UserLocale = 1033;
				WUApiLib.IUpdateSearcher updateSearcher = updateSession.CreateUpdateSearcher();
				updateSearcher.Online = true;
				WUApiLib.IUpdateService windowsUpdateService = null;
				WUApiLib.IUpdateService microsoftUpdateService = null;
				// Looks for two registered services by fixed ServiceID. A match stored in
				// microsoftUpdateService wins over one in windowsUpdateService; with neither, the
				// searcher keeps its default source.
				foreach (WUApiLib.IUpdateService service in ((WUApiLib.IUpdateServiceManager)updateSession.CreateUpdateServiceManager()).Services)
				{
					switch (service.ServiceID)
					{
						case "9482f4b4-e343-43b6-b170-9a65bc822c77":
							windowsUpdateService = service;
							break;
						case "7971f918-a847-4430-9279-4a52d1efe18d":
							microsoftUpdateService = service;
							break;
					}
				}
				// ssOthers is used when the chosen service has its own ServiceUrl. Without a URL,
				// the first service keeps the default selection, while the second falls back to
				// ssWindowsUpdate.
				if (microsoftUpdateService != null)
				{
					updateSearcher.ServiceID = microsoftUpdateService.ServiceID;
					if (microsoftUpdateService.ServiceUrl != null)
					{
						updateSearcher.ServerSelection = WUApiLib.ServerSelection.ssOthers;
					}
				}
				else if (windowsUpdateService != null)
				{
					updateSearcher.ServiceID = windowsUpdateService.ServiceID;
					updateSearcher.ServerSelection = ((windowsUpdateService.ServiceUrl != null) ? WUApiLib.ServerSelection.ssOthers : WUApiLib.ServerSelection.ssWindowsUpdate);
				}
				WUApiLib.ISearchResult searchResult;
				try
				{
					// "IsInstalled=0" is the Windows Update search criterion for updates not yet
					// installed.
					searchResult = updateSearcher.Search("IsInstalled=0");
				}
				catch (System.Exception ex)
				{
					this._log.ErrorFormat("Online update scan failed. {0}", ex);
					this.Dispatcher.Invoke(new System.Action(delegate
					{
						this.status.Content = "Online update scan failed. Exception occured.";
						this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
					}));
					return;
				}
				foreach (WUApiLib.IUpdate update in searchResult.Updates)
				{
					string kbArticles = string.Empty;
					string downloadUrl = string.Empty;
					// Joins KB ids with spaces, so "5001" and "5002" become "5001 5002"; Search
					// matches against this text.
					foreach (string kbArticleId in update.KBArticleIDs)
					{
						if (string.IsNullOrEmpty(kbArticles))
						{
							kbArticles = kbArticleId;
						}
						else
						{
							kbArticles = kbArticles + " " + kbArticleId;
						}
					}
					// Drivers carry their download contents directly; other updates carry them
					// through their bundled updates. In both loops the last non-null URL wins, so
					// three entries with URLs a, null and c give c.
					if (update.Type == WUApiLib.UpdateType.utDriver)
					{
						WUApiLib.IUpdateDownloadContentCollection downloadContents = update.DownloadContents;

						for (int i = 0; i < downloadContents.Count; i++)
						{
							try
							{
								WUApiLib.IUpdateDownloadContent updateDownloadContent = downloadContents[i];
								if (updateDownloadContent.DownloadUrl != null)
								{
									downloadUrl = updateDownloadContent.DownloadUrl;
								}
							}
							catch (System.Exception ex)
							{
								this._log.ErrorFormat("Couldn't retrieve driver update download url. {0}", ex);
							}
						}
					}
					else
					{
						WUApiLib.UpdateCollection bundledUpdates = update.BundledUpdates;

						for (int j = 0; j < bundledUpdates.Count; j++)
						{
							try
							{
								WUApiLib.IUpdate bundledUpdate = bundledUpdates[j];
								// Only the first download content of each bundled update is read;
								// an error reading it is logged by the catch below.
								WUApiLib.IUpdateDownloadContent updateDownloadContent = bundledUpdate.DownloadContents[0];
								if (updateDownloadContent.DownloadUrl != null)
								{
									downloadUrl = updateDownloadContent.DownloadUrl;
								}
							}
							catch (System.Exception ex)
							{
								this._log.ErrorFormat("Couldn't retrieve software update download url. {0}", ex);
							}
						}
					}
					// Numbers follow the current list count, as in OnSubmitAdd. The size is
					// formatted with the invariant culture.
					var si = new SubmitInfo(submitListView.Items.Count + 1)
					{
						UUID = update.Identity.UpdateID,
						URL = downloadUrl,
						Name = update.Title,
						SizeNeededInBytes = update.MaxDownloadSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
						Kbs = kbArticles,
						Recache = false
					};
					this.Dispatcher.Invoke(new System.Action(delegate
					{
						this.submitListView.Items.Add(si);
						this.submitButton.IsEnabled = true;
						this.submitClearButton.IsEnabled = true;
					}));
				}
				this.Dispatcher.Invoke(new System.Action(delegate
				{
					MainWindow.ResizeListViewColumnsToContent(this.submitListView);
				}));
			});
		}

		/// <summary>
		/// Empties the queue and disables every submit button; the form fields are left as they
		/// are.
		/// </summary>
		private void OnClear(object sender, System.Windows.RoutedEventArgs e)
		{
			this.submitListView.Items.Clear();
			this.submitClearButton.IsEnabled = false;
			this.submitDeleteButton.IsEnabled = false;
			this.submitRecacheButton.IsEnabled = false;
			this.submitButton.IsEnabled = false;
		}

		/// <summary>
		/// In read-only mode the submit tab and the caching on/off buttons are hidden. The
		/// configuration boxes become read-only and the log level combo box is disabled, so values
		/// can be viewed but not changed.
		/// </summary>
		private void ReadOnlyAdministrator()
		{
			this.submitUpdatesTabItem.Visibility = System.Windows.Visibility.Collapsed;
			this.CacheConfigurationGroupBox.IsEnabled = true;
			this.cacheEnableButton.Visibility = System.Windows.Visibility.Collapsed;
			this.cacheDisableButton.Visibility = System.Windows.Visibility.Collapsed;
			this.applianceVersionTextBox.IsReadOnly = true;
			this.cacheLocationTextBox.IsReadOnly = true;
			this.cacheSizeTextBox.IsReadOnly = true;
			this.sisTextBox.IsReadOnly = true;
			this.logLevelComboBox.IsEnabled = false;
			this.proxyTextBox.IsReadOnly = true;
		}

		/// <summary>
		/// Pings the administration channel. On success it stops the reconnect countdown, loads
		/// status, configuration and statistics once, and starts the status poll with a 5-tick
		/// delay. On failure it clears all cache fields and the _current* values and starts the
		/// countdown, which calls this method again when it runs out. Returns whether the ping
		/// worked.
		/// </summary>
		private bool EnableCacheSettings()
		{
			bool result = true;
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IAdministration administration = new FileCacheServiceAgent.Administration.Client.Administration();
				administration.Hello();
			}
			catch (System.Exception error)
			{
				result = false;
				this._log.Error("Couldn't connect to administration channel");
				this._log.Error(error);
			}
			if (result)
			{
				this.administrationStatusCheckbox.Content = "Connected to administration channel";
				this._administrationTimer.Enabled = false;
				this.CacheStatusGroupBox.IsEnabled = true;
				this.CacheConfigurationGroupBox.IsEnabled = true;
				bool configurationPresent;
				// Unlike CacheStatusCounter, this path reads the configuration whether or not
				// configurationPresent is set.
				this.GetCacheStatus(out configurationPresent);
				this.GetCacheConfiguration();
				this.GetCacheStatistics();
				// Set before the timer is enabled, so the first tick does not poll at once.
				this._cacheStatusCounter = 5;
				this._cacheStatusTimer.Enabled = true;
			}
			else
			{
				// Forces the update list to load again at the next successful PublicConnect.
				this._loadedAvailableUpdates = false;
				this.CacheStatusGroupBox.IsEnabled = false;
				this.CacheConfigurationGroupBox.IsEnabled = false;
				this._currentCacheLocation = string.Empty;
				this._currentProxy = string.Empty;
				this._currentSisServerUrl = string.Empty;
				this._currentApplianceVersion = string.Empty;
				this._currentCacheSize = 0uL;
				this._currentLogLevel = -1;
				this.applianceVersionTextBox.Text = this._currentApplianceVersion;
				this.cacheLocationTextBox.Text = this._currentCacheLocation;
				this.cacheSizeTextBox.Text = this._currentCacheSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
				this.sisTextBox.Text = this._currentSisServerUrl;
				// A SelectedIndex of -1 clears the combo box selection.
				this.logLevelComboBox.SelectedIndex = this._currentLogLevel;
				this.proxyTextBox.Text = this._currentProxy;
				this.cacheStatisticsPanel.IsEnabled = false;
				this.totalFilesLabel.Text = string.Empty;
				this.failedToCacheFilesLabel.Text = string.Empty;
				this.usedCacheSizeLabel.Text = string.Empty;
				this.cacheFullLabel.Text = string.Empty;
				this.allocatedCacheSizeChangedLabel.Text = string.Empty;
				this.allocatedCacheSizeChangedMessageLabel.Text = string.Empty;
				this.allocatedCacheSizeLabel.Text = string.Empty;
				this.cacheFilesDeletedTextBlock.Text = string.Empty;
				this.cacheDeletedTextBlock.Text = string.Empty;
				this.cacheLocationPresentTextBlock.Text = string.Empty;
				this.cacheLocationMessageLabel.Text = string.Empty;
				this.setNewCacheLocationTextBlock.Text = string.Empty;
				this.setNewCacheLocationMessageLabel.Text = string.Empty;
				// The countdown handler calls back here when it runs out, so retries continue
				// until a ping succeeds or the checkbox or a disconnect stops the timer.
				this._administrationTimer.Enabled = true;
			}
			return result;
		}

		/// <summary>
		/// Clears and locks the cache settings UI and stops both administration timers, but keeps
		/// the _current* values; OnDisconnectMenuItem resets those itself.
		/// </summary>
		private void DisableCacheSettings()
		{
			this.CacheStatusGroupBox.IsEnabled = false;
			this.CacheConfigurationGroupBox.IsEnabled = false;
			this.applianceVersionTextBox.Text = string.Empty;
			this.cacheLocationTextBox.Text = string.Empty;
			this.cacheSizeTextBox.Text = string.Empty;
			this.sisTextBox.Text = string.Empty;
			this.logLevelComboBox.SelectedIndex = -1;
			this.proxyTextBox.Text = string.Empty;
			this.cacheStatisticsPanel.IsEnabled = false;
			this.totalFilesLabel.Text = string.Empty;
			this.failedToCacheFilesLabel.Text = string.Empty;
			this.usedCacheSizeLabel.Text = string.Empty;
			this.cacheFullLabel.Text = string.Empty;
			this.allocatedCacheSizeChangedLabel.Text = string.Empty;
			this.allocatedCacheSizeChangedMessageLabel.Text = string.Empty;
			this.allocatedCacheSizeLabel.Text = string.Empty;
			this.cacheFilesDeletedTextBlock.Text = string.Empty;
			this.cacheDeletedTextBlock.Text = string.Empty;
			this.cacheLocationPresentTextBlock.Text = string.Empty;
			this.cacheLocationMessageLabel.Text = string.Empty;
			this.setNewCacheLocationTextBlock.Text = string.Empty;
			this.setNewCacheLocationMessageLabel.Text = string.Empty;
			this._administrationTimer.Enabled = false;
			this._cacheStatusTimer.Enabled = false;
		}

		/// <summary>
		/// Checking the box connects at once with a fresh countdown value. Unchecking it stops both
		/// administration timers and clears the same fields as a failed EnableCacheSettings, but
		/// starts no retry.
		/// </summary>
		private void OnAdministration(object sender, System.Windows.RoutedEventArgs e)
		{
			if (this.administrationStatusCheckbox.IsChecked == true)
			{
				this._administrationCounter = 5;
				this.EnableCacheSettings();
				return;
			}
			this._administrationTimer.Enabled = false;
			this._cacheStatusTimer.Enabled = false;
			this.administrationStatusCheckbox.Content = "Connect to administration channel";
			this.CacheStatusGroupBox.IsEnabled = false;
			this.CacheConfigurationGroupBox.IsEnabled = false;
			this._currentCacheLocation = string.Empty;
			this._currentProxy = string.Empty;
			this._currentSisServerUrl = string.Empty;
			this._currentApplianceVersion = string.Empty;
			this._currentCacheSize = 0uL;
			this._currentLogLevel = -1;
			this.applianceVersionTextBox.Text = this._currentApplianceVersion;
			this.cacheLocationTextBox.Text = this._currentCacheLocation;
			this.cacheSizeTextBox.Text = this._currentCacheSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
			this.sisTextBox.Text = this._currentSisServerUrl;
			this.logLevelComboBox.SelectedIndex = this._currentLogLevel;
			this.proxyTextBox.Text = this._currentProxy;
			this.cacheStatisticsPanel.IsEnabled = false;
			this.totalFilesLabel.Text = string.Empty;
			this.failedToCacheFilesLabel.Text = string.Empty;
			this.usedCacheSizeLabel.Text = string.Empty;
			this.cacheFullLabel.Text = string.Empty;
			this.allocatedCacheSizeChangedLabel.Text = string.Empty;
			this.allocatedCacheSizeChangedMessageLabel.Text = string.Empty;
			this.allocatedCacheSizeLabel.Text = string.Empty;
			this.cacheFilesDeletedTextBlock.Text = string.Empty;
			this.cacheDeletedTextBlock.Text = string.Empty;
			this.cacheLocationPresentTextBlock.Text = string.Empty;
			this.cacheLocationMessageLabel.Text = string.Empty;
			this.setNewCacheLocationTextBlock.Text = string.Empty;
			this.setNewCacheLocationMessageLabel.Text = string.Empty;
		}

		/// <summary>
		/// Runs on a pool thread each second while the administration channel is down. Starting
		/// from 5, five ticks show "in 5" down to "in 1". The sixth tick resets the counter to 5,
		/// stops the timer and calls EnableCacheSettings on the UI thread, which restarts the timer
		/// if it fails again. This gives a retry about every six seconds.
		/// </summary>
		private void AdministrationCounter(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (this._administrationCounter <= 0)
			{
				this._administrationCounter = 5;
				// Stopped before the retry so no countdown tick overlaps the connect attempt;
				// EnableCacheSettings enables it again only on failure.
				this._administrationTimer.Enabled = false;
				this.Dispatcher.Invoke(new System.Action(delegate
				{
					this.administrationStatusCheckbox.Content = "Connecting...";
					this.EnableCacheSettings();
				}));
				return;
			}
			this.Dispatcher.Invoke(new System.Action(delegate
			{
				this.administrationStatusCheckbox.Content = "Connecting to administration channel in " + this._administrationCounter.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}));
			this._administrationCounter--;
		}

		/// <summary>
		/// Runs on a pool thread each second. Two ticks only count down. On the third it stops the
		/// timer and, on the UI thread, reads status, then the configuration when one is present,
		/// then statistics. Dispatcher.Invoke is synchronous, so success is set before it is
		/// tested. Only the status read decides success: a good read restarts the timer, and a
		/// failed one hands over to EnableCacheSettings, which either reconnects or starts the
		/// countdown.
		/// </summary>
		private void CacheStatusCounter(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (this._cacheStatusCounter <= 0)
			{
				this._cacheStatusCounter = 2;
				this._cacheStatusTimer.Enabled = false;
				bool success = false;
				this.Dispatcher.Invoke(new System.Action(delegate
				{
					bool configurationPresent;
					success = this.GetCacheStatus(out configurationPresent);
					if (configurationPresent)
					{
						this.GetCacheConfiguration();
					}
					this.GetCacheStatistics();
				}));
				if (success)
				{
					this._cacheStatusTimer.Enabled = true;
					return;
				}
				this.Dispatcher.Invoke(new System.Action(delegate
				{
					this.EnableCacheSettings();
				}));
				return;
			}
			this._cacheStatusCounter--;
		}

		/// <summary>
		/// Reads whether a configuration exists and whether caching is on, then updates the ON/OFF
		/// label and the enable/disable buttons. It returns false only when the service call
		/// throws, and configurationPresent is then false. It touches controls, so it must run on
		/// the UI thread.
		/// </summary>
		private bool GetCacheStatus(out bool configurationPresent)
		{
			configurationPresent = false;
			bool cachingEnabled = false;
			bool succeeded = true;
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IAdministration administration = new FileCacheServiceAgent.Administration.Client.Administration();
				configurationPresent = administration.IsConfigurationPresent();
				cachingEnabled = administration.IsCachingEnabled();
			}
			catch (System.Exception error)
			{
				succeeded = false;
				this._log.Error("Failed to retrieve cache status");
				this._log.Error(error);
				this.status.Content = "Failed to retrieved cache status. Exception occured.";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				this.cacheStatusLabel.Content = "";
				this.cacheEnableButton.IsEnabled = false;
				this.cacheDisableButton.IsEnabled = false;
			}
			if (succeeded)
			{
				if (configurationPresent)
				{
					this.CacheStatusGroupBox.IsEnabled = true;
					if (cachingEnabled)
					{
						// Compares against the label from the previous read. A change from "OFF"
						// to enabled, or "ON" while the ping timer is off, calls PublicConnect, so
						// each poll retries the update service until its timer runs. A first read
						// with an empty label connects nothing.
						if (string.Compare((string)this.cacheStatusLabel.Content, "OFF", System.StringComparison.OrdinalIgnoreCase) == 0)
						{
							this.PublicConnect();
						}
						if (string.Compare((string)this.cacheStatusLabel.Content, "ON", System.StringComparison.OrdinalIgnoreCase) == 0 && !this._availableUpdatesTimer.Enabled)
						{
							this.PublicConnect();
						}
						this.cacheStatusLabel.Content = "ON";
						this.cacheEnableButton.IsEnabled = false;
						this.cacheDisableButton.IsEnabled = true;
					}
					else
					{
						this.cacheStatusLabel.Content = "OFF";
						this.cacheEnableButton.IsEnabled = true;
						this.cacheDisableButton.IsEnabled = false;
					}
				}
				else
				{
					// Without a configuration the label is blanked, so the first read after a
					// configuration appears is neither an ON nor an OFF transition.
					this.cacheStatusLabel.Content = "";
					this.CacheStatusGroupBox.IsEnabled = false;
				}
				this._log.Debug("Successfully retrieved cache status");
			}
			return succeeded;
		}

		/// <summary>
		/// Reads the configuration and writes each box only when its value differs from the
		/// matching _current* field. On failure the boxes are blanked and the status turns red.
		/// </summary>
		private void GetCacheConfiguration()
		{
			string applianceVersion = string.Empty;
			string proxy = string.Empty;
			string sisServerUrl = string.Empty;
			string cacheLocation = string.Empty;
			ulong cacheSize = 0uL;
			int logLevel = 0;
			bool succeeded = true;
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IAdministration administration = new FileCacheServiceAgent.Administration.Client.Administration();
				string hostApplication;
				administration.GetConfiguration(out cacheLocation, out cacheSize, out logLevel, out proxy, out sisServerUrl, out applianceVersion, out hostApplication);
			}
			catch (System.Exception error)
			{
				succeeded = false;
				this._log.Error("Failed to retrieve cache configuration. Exception occured.");
				this._log.Error(error);
			}
			if (succeeded)
			{
				if (string.CompareOrdinal(this._currentApplianceVersion, applianceVersion) != 0)
				{
					this._currentApplianceVersion = applianceVersion;
					this.applianceVersionTextBox.Text = this._currentApplianceVersion;
				}
				if (string.CompareOrdinal(this._currentCacheLocation, cacheLocation) != 0)
				{
					this._currentCacheLocation = cacheLocation;
					this.cacheLocationTextBox.Text = this._currentCacheLocation;
				}
				if (this._currentCacheSize != cacheSize)
				{
					this._currentCacheSize = cacheSize;
					this.cacheSizeTextBox.Text = this._currentCacheSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
				}
				if (string.CompareOrdinal(this._currentSisServerUrl, sisServerUrl) != 0)
				{
					this._currentSisServerUrl = sisServerUrl;
					this.sisTextBox.Text = this._currentSisServerUrl;
				}
				if (this._currentLogLevel != logLevel)
				{
					this._currentLogLevel = logLevel;
					// Service log level N maps to combo index N-1, so level 3 selects index 2;
					// OnSetConfiguration adds the 1 back.
					this.logLevelComboBox.SelectedIndex = this._currentLogLevel - 1;
				}
				if (string.CompareOrdinal(this._currentProxy, proxy) != 0)
				{
					this._currentProxy = proxy;
					this.proxyTextBox.Text = this._currentProxy;
				}
				this._log.Debug("Successfully retrieved cache configuration");
				this.status.Content = "Successfully retrieved cache configuration";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
				return;
			}
			this.applianceVersionTextBox.Text = string.Empty;
			this.cacheLocationTextBox.Text = string.Empty;
			this.cacheSizeTextBox.Text = string.Empty;
			this.sisTextBox.Text = string.Empty;
			this.logLevelComboBox.SelectedIndex = -1;
			this.proxyTextBox.Text = string.Empty;
			this._log.Debug("Failed to retrieved cache configuration");
			this.status.Content = "Failed to retrieved cache configuration";
			this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
		}

		/// <summary>
		/// Reads all statistics in one call, fills the panel and colours warning values red. Byte
		/// counts are divided by 1,048,576 and shown as whole MB with group separators, e.g.
		/// 5,368,709,120 bytes shows "5,120 MBs"; the allocated size is shown as returned, without
		/// conversion. Any exception blanks and disables the panel.
		/// </summary>
		private void GetCacheStatistics()
		{
			bool succeeded = true;
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IAdministration administration = new FileCacheServiceAgent.Administration.Client.Administration();
				administration.GetStatistics(out bool inCache, out string inCacheMessage, out bool? setNewCacheLocation, out string setNewCacheLocationMessage, out ulong filesInCache, out ulong cacheFailures, out ulong sizeOfFilesOnCache, out bool cacheFull, out ulong allocatedCacheSize, out bool allocatedCacheSizeChanged, out string allocatedCacheSizeChangedMessage, out int deletedFiles, out ulong cacheBytesRemoved);
				this.cacheStatisticsPanel.IsEnabled = true;
				this.cacheLocationPresentTextBlock.Text = inCache.ToString();
				this.cacheLocationMessageLabel.Text = inCacheMessage;
				if (string.Compare(this.cacheLocationPresentTextBlock.Text, "True", System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					this.cacheLocationPresentTextBlock.Foreground = System.Windows.Media.Brushes.Black;
					this.cacheLocationMessageLabel.Foreground = System.Windows.Media.Brushes.Black;
				}
				else
				{
					this.cacheLocationPresentTextBlock.Foreground = System.Windows.Media.Brushes.Red;
					this.cacheLocationMessageLabel.Foreground = System.Windows.Media.Brushes.Red;
				}
				// A null setNewCacheLocation leaves both fields empty instead of showing a value.
				if (setNewCacheLocation.HasValue)
				{
					this.setNewCacheLocationTextBlock.Text = setNewCacheLocation.ToString();
					this.setNewCacheLocationMessageLabel.Text = setNewCacheLocationMessage;
					if (string.Compare(this.setNewCacheLocationTextBlock.Text, "True", System.StringComparison.OrdinalIgnoreCase) == 0)
					{
						this.setNewCacheLocationTextBlock.Foreground = System.Windows.Media.Brushes.Black;
						this.setNewCacheLocationMessageLabel.Foreground = System.Windows.Media.Brushes.Black;
					}
					else
					{
						this.setNewCacheLocationTextBlock.Foreground = System.Windows.Media.Brushes.Red;
						this.setNewCacheLocationMessageLabel.Foreground = System.Windows.Media.Brushes.Red;
					}
				}
				else
				{
					this.setNewCacheLocationTextBlock.Text = string.Empty;
					this.setNewCacheLocationMessageLabel.Text = string.Empty;
				}
				this.totalFilesLabel.Text = filesInCache.ToString(System.Globalization.CultureInfo.InvariantCulture);
				this.failedToCacheFilesLabel.Text = cacheFailures.ToString(System.Globalization.CultureInfo.InvariantCulture);
				this.failedToCacheFilesLabel.Foreground = ((cacheFailures > 0uL) ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Black);
				decimal usedCacheSizeInMBs = (decimal)sizeOfFilesOnCache / 1048576m;
				// The used-size text from the previous read drives auto refresh. A changed text
				// with auto update checked sets the pending flag and refreshes if the updates tab
				// is selected. Growth from 5,120.4 to 5,120.6 MB changes "5,120" to "5,121" and
				// triggers it; 5,120.1 to 5,120.3 does not. After the panel is cleared the old
				// text is empty, so the first read counts as a change.
				string previousUsedCacheSize = this.usedCacheSizeLabel.Text.ToString();
				this.usedCacheSizeLabel.Text = usedCacheSizeInMBs.ToString("##,##0", System.Globalization.CultureInfo.InvariantCulture) + " MBs";
				string currentUsedCacheSize = this.usedCacheSizeLabel.Text.ToString();
				if (string.CompareOrdinal(previousUsedCacheSize, currentUsedCacheSize) != 0 && this.autoUpdateCheckbox.IsChecked == true)
				{
					this._loadAvailableUpdates = true;
					this.OnRefresh(null, null);
				}
				this.cacheFullLabel.Text = cacheFull.ToString();
				this.cacheFullLabel.Foreground = ((string.Compare(this.cacheFullLabel.Text, "True", System.StringComparison.OrdinalIgnoreCase) == 0) ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Black);
				this.cacheFilesDeletedTextBlock.Text = deletedFiles.ToString(System.Globalization.CultureInfo.InvariantCulture);
				this.cacheFilesDeletedTextBlock.Foreground = ((deletedFiles == 0) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Red);
				decimal deletedCacheSizeInMBs = (decimal)cacheBytesRemoved / 1048576m;
				this.cacheDeletedTextBlock.Text = deletedCacheSizeInMBs.ToString("##,##0", System.Globalization.CultureInfo.InvariantCulture) + " MBs";
				this.cacheDeletedTextBlock.Foreground = ((cacheBytesRemoved == 0uL) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Red);
				this.allocatedCacheSizeChangedLabel.Text = allocatedCacheSizeChanged.ToString();
				this.allocatedCacheSizeChangedMessageLabel.Text = (string.IsNullOrEmpty(allocatedCacheSizeChangedMessage) ? string.Empty : allocatedCacheSizeChangedMessage);
				if (string.Compare(this.allocatedCacheSizeChangedLabel.Text, "True", System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					this.allocatedCacheSizeChangedLabel.Foreground = System.Windows.Media.Brushes.Red;
					this.allocatedCacheSizeChangedMessageLabel.Foreground = System.Windows.Media.Brushes.Red;
				}
				else
				{
					this.allocatedCacheSizeChangedLabel.Foreground = System.Windows.Media.Brushes.Black;
					this.allocatedCacheSizeChangedMessageLabel.Foreground = System.Windows.Media.Brushes.Black;
				}
				this.allocatedCacheSizeLabel.Text = allocatedCacheSize.ToString("##,##0", System.Globalization.CultureInfo.InvariantCulture) + " MBs (-100 MB download buffer)";
			}
			catch (System.Exception error)
			{
				succeeded = false;
				this._log.Error("Failed to retrieve cache statistics. Exception occured.");
				this._log.Error(error);
			}
			if (!succeeded)
			{
				this.cacheStatisticsPanel.IsEnabled = false;
				this.totalFilesLabel.Text = string.Empty;
				this.failedToCacheFilesLabel.Text = string.Empty;
				this.usedCacheSizeLabel.Text = string.Empty;
				this.cacheFullLabel.Text = string.Empty;
				this.allocatedCacheSizeChangedLabel.Text = string.Empty;
				this.allocatedCacheSizeChangedMessageLabel.Text = string.Empty;
				this.allocatedCacheSizeLabel.Text = string.Empty;
				this.cacheFilesDeletedTextBlock.Text = string.Empty;
				this.cacheDeletedTextBlock.Text = string.Empty;
				this.cacheLocationPresentTextBlock.Text = string.Empty;
				this.cacheLocationMessageLabel.Text = string.Empty;
				this.setNewCacheLocationTextBlock.Text = string.Empty;
				this.setNewCacheLocationMessageLabel.Text = string.Empty;
			}
		}

		private void OnGetConfiguration(object sender, System.Windows.RoutedEventArgs e)
		{
			this.GetCacheConfiguration();
		}

		/// <summary>
		/// Network paths are only checked for existence, and a missing one is logged; the path
		/// comes back unchanged either way.
		/// </summary>
		private void VerifyNetworkCacheLocation(string inPatchCachePath, out string outPatchCachePath)
		{
			outPatchCachePath = inPatchCachePath;
			if (!Directory.Exists(inPatchCachePath))
			{
				this._log.ErrorFormat("Invalid patch cache location {0}", inPatchCachePath);
				return;
			}
		}

		/// <summary>
		/// Splits a local path on backslashes, trims each part and drops empty ones. The first
		/// part, the drive, must exist; missing folders are then created one level at a time, and a
		/// bare drive gets a fixed BranovikPatchCache folder. On every error the input comes back
		/// unchanged and the error is only logged. Example: "D:\ cache \\ patches" gives D:, cache
		/// and patches, and returns "D:\cache\patches".
		/// </summary>
		private void VerifyLocalCacheLocation(string inPatchCachePath, out string outPatchCachePath)
		{
			outPatchCachePath = inPatchCachePath;
			string[] parts = inPatchCachePath.Split('\\');
			if (parts.Length == 0)
			{
				this._log.ErrorFormat("Invalid patch cache location {0}", inPatchCachePath);
				return;
			}
			List<string> folders = new List<string>();
			foreach (string part in parts)
			{
				string trimmedPart = part.Trim();
				if (!string.IsNullOrEmpty(trimmedPart))
				{
					folders.Add(trimmedPart);
				}
			}
			if (folders.Count == 0)
			{
				this._log.ErrorFormat("Invalid patch cache location {0}", inPatchCachePath);
				return;
			}
			if (!Directory.Exists(folders[0]))
			{
				this._log.ErrorFormat("Invalid patch cache location. Drive {0} in patch cache location {1} does not exist", folders[0], inPatchCachePath);
				return;
			}
			string path;
			if (folders.Count == 1)
			{
				// For example, "D:\" becomes "D:\BranovikPatchCache", which is created if missing.
				outPatchCachePath = folders[0] + "\\BranovikPatchCache";
				if (Directory.Exists(outPatchCachePath))
				{
					this._log.DebugFormat("Patch cache location {0} already exists", outPatchCachePath);
					return;
				}
				try
				{
					Directory.CreateDirectory(outPatchCachePath);
					return;
				}
				catch (System.Exception error)
				{
					this._log.ErrorFormat("Couldn't create patch cache location {0}. {1}", outPatchCachePath, error);
					return;
				}
			}
			path = string.Empty;
			int index = 0;
			foreach (string folder in folders)
			{
				index++;
				if (string.IsNullOrEmpty(path))
				{
					path = folder;
				}
				else
				{
					path = path + "\\" + folder;
					// If the last part already exists, the walk ends early; intermediate parts are
					// created when missing.
					if (index == folders.Count && Directory.Exists(path))
					{
						this._log.DebugFormat("Patch cache location {0} already exist", path);
						outPatchCachePath = path;
						return;
					}
					if (!Directory.Exists(path))
					{
						try
						{
							Directory.CreateDirectory(path);
						}
						catch (System.Exception error)
						{
							this._log.ErrorFormat("Couldn't create patch cache location {0} for complete path {1}. {2}", path, inPatchCachePath, error);
							return;
						}
					}
				}
			}
			// Reached only after every folder exists or has been created.
			outPatchCachePath = path;
		}

		/// <summary>
		/// Trims the path, then treats a leading backslash, as in a UNC path, as a network location
		/// and anything else as local.
		/// </summary>
		private void VerifyCacheLocation(string inPatchCachePath, out string outPatchCachePath)
		{
			inPatchCachePath = inPatchCachePath.Trim();
			if (inPatchCachePath.StartsWith("\\"))
			{
				this.VerifyNetworkCacheLocation(inPatchCachePath, out outPatchCachePath);
				return;
			}
			this.VerifyLocalCacheLocation(inPatchCachePath, out outPatchCachePath);
		}

		/// <summary>
		/// Validates the form in order and sends it with one SetConfiguration call; the first
		/// failing check sets a red status and returns. VerifyCacheLocation, which may create
		/// folders, runs before the size, URL and log level checks, so those folders remain even if
		/// a later check fails. Location errors are only logged, and the returned path is sent.
		/// </summary>
		private void OnSetConfiguration(object sender, System.Windows.RoutedEventArgs e)
		{
			string applianceVersion = this.applianceVersionTextBox.Text;
			applianceVersion = applianceVersion.Trim();
			if (string.IsNullOrEmpty(applianceVersion))
			{
				this.status.Content = "Invalid appliance version";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			string cacheLocationText = this.cacheLocationTextBox.Text;
			string cacheLocation;
			this.VerifyCacheLocation(cacheLocationText, out cacheLocation);
			ulong cacheSize = 0uL;
			try
			{
				// Empty, non-numeric, negative or too-large text leaves cacheSize at 0, which the
				// next check rejects along with an explicit 0.
				cacheSize = ulong.Parse(this.cacheSizeTextBox.Text);
			}
			catch (System.Exception)
			{
			}
			if (cacheSize == 0uL)
			{
				this.status.Content = "Invalid cache size";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			string sisServerUrl = this.sisTextBox.Text;
			sisServerUrl = sisServerUrl.Trim();
			if (string.IsNullOrEmpty(sisServerUrl))
			{
				this.status.Content = "Invalid SIS server url";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			if (this.logLevelComboBox.SelectedIndex == -1)
			{
				this.status.Content = "Invalid log level";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			// Index 0 sends level 1; GetCacheConfiguration maps it back by subtracting 1.
			int logLevel = this.logLevelComboBox.SelectedIndex + 1;
			// The proxy is sent as typed and may be empty.
			string proxy = this.proxyTextBox.Text;
			// A fixed host application is always sent. The value read back in
			// GetCacheConfiguration is ignored.
			string hostApplication = "RMM";
			this._log.DebugFormat("Sending cache configuration. CacheLocation:{0} CacheSize:{1} LogLevel:{2} Proxy:{3}", new object[]
			{
				cacheLocation,
				cacheSize,
				logLevel,
				proxy
			});
			bool succeeded;
			string message;
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IAdministration administration = new FileCacheServiceAgent.Administration.Client.Administration();
				// A false result comes with a service message, which is shown in the status.
				succeeded = administration.SetConfiguration(cacheLocation, cacheSize, logLevel, proxy, sisServerUrl, applianceVersion, hostApplication, out message);
			}
			catch (System.Exception error)
			{
				this._log.Error("Failed to send cache configuration");
				this._log.Error(error);
				this.status.Content = "Failed to send cache configuration. Exception occured.";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			if (succeeded)
			{
				this._log.Debug("Successfully set cache configuration");
				this.status.Content = "Successfully set cache configuration";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
				return;
			}
			this._log.DebugFormat("Failed to set cache configuration. {0}", message);
			this.status.Content = "Failed to set cache configuration. " + message;
			this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
		}

		/// <summary>
		/// Asks the service to turn caching on. The ON/OFF label and buttons are not changed here;
		/// they follow on the next status poll, which also calls PublicConnect on seeing the OFF to
		/// ON change.
		/// </summary>
		private void OnCacheEnabled(object sender, System.Windows.RoutedEventArgs e)
		{
			bool succeeded;
			string message;
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IAdministration administration = new FileCacheServiceAgent.Administration.Client.Administration();
				succeeded = administration.EnableCaching(true, out message);
			}
			catch (System.Exception error)
			{
				this._log.Error("Failed to enable caching");
				this._log.Error(error);
				this.status.Content = "Failed to enable caching. Exception occured.";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			if (succeeded)
			{
				this._log.Debug("Successfully enabled caching");
				this.status.Content = "Successfully enabled caching";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
				return;
			}
			this._log.DebugFormat("Failed to enable caching. {0}", message);
			this.status.Content = "Failed to enabled caching. " + message;
			this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
		}

		/// <summary>
		/// Same as OnCacheEnabled with false; the label turns OFF on the next poll.
		/// </summary>
		private void OnCacheDisabled(object sender, System.Windows.RoutedEventArgs e)
		{
			bool succeeded;
			string message;
			try
			{
				TelriLin.Contracts.FileCacheServiceAgent.IAdministration administration = new FileCacheServiceAgent.Administration.Client.Administration();
				succeeded = administration.EnableCaching(false, out message);
			}
			catch (System.Exception error)
			{
				this._log.Error("Failed to disable caching");
				this._log.Error(error);
				this.status.Content = "Failed to disable caching. Exception occured.";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				return;
			}
			if (succeeded)
			{
				this._log.Debug("Successfully disabled caching");
				this.status.Content = "Successfully disabled caching";
				this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
				return;
			}
			this._log.DebugFormat("Failed to disable caching. {0}", message);
			this.status.Content = "Failed to disable caching. " + message;
			this.statusIndicator.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
		}

		/// <summary>
		/// Disposes the three timers, which stops their ticks.
		/// </summary>
		public void Dispose()
		{
			this._cacheStatusTimer?.Dispose();
			this._administrationTimer?.Dispose();
			this._availableUpdatesTimer?.Dispose();
		}
	}
}
