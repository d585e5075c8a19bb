/*
 * The application's main window, composed through MEF with settings, handlers and every exported
 * IProcessor. On load it restores the saved window placement and checks the license through a
 * licensing type found by reflection. It then builds one tab per processor, sorted by Order, and
 * restores the saved tab. The first run shows the primer, and an update check runs in the
 * background. The Start command opens a modal results window for the selected tab's processor.
 * Property setters raise PropertyChanged so XAML bound to the window itself refreshes, and closing
 * saves placement and tab index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;
using Ookii.Dialogs.Wpf;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows.Media.Effects;
using Squirrel;
using System.Reflection;
using System.Windows.Markup;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using O2S.Components.PDF4NET.Exceptions;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Graphics.Fonts;
using O2S.Components.PDF4NET.Graphics.Shapes;
using O2S.Components.PDF4NET.IO;
using O2S.Components.PDF4NET.PDFFile;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Readers;

namespace PridaLor.DeltaPDF.GUI
{
	[Export("MainWindow", typeof(Window))]
	public partial class MainWindow : MetroWindow, INotifyPropertyChanged
	{
		/// <summary>
		/// Keys in the "General" settings section; the FirstRun and FastProcessingMode keys are
		/// written inline below.
		/// </summary>
		const string SECTION_NAME = "General";
		const string SELECTED_TAB = "SelectedTab";
		const string PLACEMENT = "Placement";

		#region Fields

		private IHandlers handlers;
		private ISettings settings;
		private IEnumerable<IProcessor> processors;
		/// <summary>
		/// Set in the constructor so the static IsLicenseGood can reach the instance; the most
		/// recently constructed window wins.
		/// </summary>
		private static MainWindow self;
		private bool license_good;
		private bool has_update;
		private string update_version;
		private bool is_updating;
		private bool update_ready;
		private int selected_index;
		private string errortext;
		private string app_name;

		#endregion //Fields

		#region Properties

		/// <summary>
		/// Filled by MEF composition; Window_Loaded reads Settings and Processors, so composition
		/// must finish before the window loads.
		/// </summary>
		[Import]
		IHandlers Handlers
		{
			get
			{
				return handlers;
			}

			set
			{
				if (object.Equals(handlers, value))
				{
					return;
				}

				handlers = value;
				OnPropertyChanged("Handlers");
			}
		}
		[Import]
		ISettings Settings
		{
			get
			{
				return settings;
			}

			set
			{
				if (object.Equals(settings, value))
				{
					return;
				}

				settings = value;
				OnPropertyChanged("Settings");
			}
		}
		/// <summary>
		/// Every exported IProcessor lands here, and each becomes one tab in Window_Loaded.
		/// </summary>
		[ImportMany(typeof(IProcessor))]
		private IEnumerable<IProcessor> Processors
		{
			get
			{
				return processors;
			}

			set
			{
				if (object.Equals(processors, value))
				{
					return;
				}

				processors = value;
				OnPropertyChanged("Processors");
			}
		}

		public static bool IsLicenseGood
		{
			get
			{
				// With no window constructed yet, the license counts as not good.
				if (self != null)
					return self.LicenseGood;
				else
					return false;
			}
		}
		public bool LicenseGood
		{
			get
			{
				return license_good;
			}
			set
			{
				if (license_good == value)
				{
					return;
				}

				license_good = value;
				// Both names are raised so bindings on either the static or the instance property
				// refresh.
				OnPropertyChanged("IsLicenseGood");
				OnPropertyChanged("LicenseGood");
			}
		}
		public bool HasUpdate
		{
			get
			{
				return has_update;
			}
			set
			{
				if (has_update == value)
				{
					return;
				}

				has_update = value;
				OnPropertyChanged("HasUpdate");
			}
		}
		public string UpdateVersion
		{
			get
			{
				return update_version;
			}
			set
			{
				// Ordinal comparison: only an exact character mismatch counts as a change, and
				// null equals null.
				if (string.Equals(update_version, value, StringComparison.Ordinal))
				{
					return;
				}

				update_version = value;
				OnPropertyChanged("UpdateVersion");
			}
		}
		public bool IsUpdating
		{
			get
			{
				return is_updating;
			}
			set
			{
				if (is_updating == value)
				{
					return;
				}

				is_updating = value;
				OnPropertyChanged("IsUpdating");
			}
		}
		public bool UpdateReady
		{
			get
			{
				return update_ready;
			}
			set
			{
				if (update_ready == value)
				{
					return;
				}

				update_ready = value;
				OnPropertyChanged("UpdateReady");
			}
		}
		public int SelectedIndex
		{
			get
			{
				return selected_index;
			}
			set
			{
				if (selected_index == value)
				{
					return;
				}

				selected_index = value;
				// Processors get their IsSelected flags before listeners hear about SelectedIndex.
				OnSelectedIndexChanged();
				OnPropertyChanged("SelectedIndex");
			}
		}
		public string ErrorText
		{
			get
			{
				return errortext;
			}
			set
			{
				if (string.Equals(errortext, value, StringComparison.Ordinal))
				{
					return;
				}

				errortext = value;
				OnPropertyChanged("ErrorText");
			}
		}
		public string AppName
		{
			get
			{
				return app_name;
			}
			set
			{
				if (string.Equals(app_name, value, StringComparison.Ordinal))
				{
					return;
				}

				app_name = value;
				OnPropertyChanged("AppName");
			}
		}
		#endregion //Properties

		public MainWindow()
		{
			this.AppName = "DeltaPDF";

			// Assigned before InitializeComponent so IsLicenseGood works during XAML setup.
			self = this;
			InitializeComponent();
			TitleCharacterCasing = CharacterCasing.Normal;

			var uri = new Uri("pack://application:,,,/Resources/DeltaPDF.ico", System.UriKind.RelativeOrAbsolute);
			this.Icon = BitmapFrame.Create(uri);

			// Bindings in the XAML resolve against this window's own properties.
			DataContext = this;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Empty string when no placement has been saved yet.
			var placement = Settings.GetString(SECTION_NAME, PLACEMENT, String.Empty);
			Placement.SetPlacement(this, placement);

            ResetTitle();

            var interophelper = new WindowInteropHelper(this);
			var licensing = Type.GetType("PridaLor.Licensing");
			var flags = BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static;
			// IsLicensed is called statically with the window handle; if it returns false, the
			// license information is shown and the check repeats with false as the second
			// argument.
			LicenseGood = (bool) licensing.InvokeMember("IsLicensed", flags, null, null, new object[] { interophelper.Handle, true });

			if (!LicenseGood)
			{
				licensing.InvokeMember("ShowLicenseInformation", flags, null, null, new object[] { interophelper.Handle });
				LicenseGood = (bool)licensing.InvokeMember("IsLicensed", flags, null, null, new object[] { interophelper.Handle, false });
			}

			var tabIndex = 0;

			// Index follows sort order, not import order. For example, Orders 20, 5 and 10 get
			// Index 2, 0 and 1, so Index matches the tab position. Tag keeps the processor for the
			// Start command.
			foreach(var processor in Processors.OrderBy(p => p.Order))
			{
				processor.Index = tabIndex++;
				var item = new TabItem()
				{
					Content = processor.TabPage,
					Tag = processor,
					DataContext = processor,
					HeaderTemplate = AllTabs.FindResource("TabHeader") as DataTemplate,
				};

				AllTabs.Items.Add(item);
			}

			// Called explicitly because the SelectedIndex setter returns early when the stored tab
			// equals the current value (0 by default), and then processors would never get
			// IsSelected.
			OnSelectedIndexChanged();
			SelectedIndex = Settings.GetInt(SECTION_NAME, SELECTED_TAB, 0);

			// The flag is cleared before the primer opens, so the primer is shown only once.
			if (Settings.GetBool(SECTION_NAME, "FirstRun", true))
			{
				Settings.PutBool(SECTION_NAME, "FirstRun", false);
				PrimerCmd_Executed(null, null);
			}

			// Runs off the UI thread so the network check does not delay the window;
			// CheckForUpdates swallows its own failures.
			Task.Run(() =>
			{
				CheckForUpdates();
				return;
			});
		}

		// Show whether fast processing mode is active in the title
		//
		private void ResetTitle()
		{
			if (Settings.GetBool(SECTION_NAME, "FastProcessingMode", false, false))
			{
				AppName = App.AppName + " - Fast Mode";
				return;
			}

			AppName = App.AppName;
		}

		// Tell every processor whether its tab is the selected one
		//
		private void OnSelectedIndexChanged()
		{
			LinqExtensions.Apply(Processors, p =>
			{
				p.IsSelected = p.Index == SelectedIndex;
			});
		}

		#region Update Handling
		private async void CheckForUpdates()
		{
			try
			{
				using (UpdateManager mgr = new UpdateManager(Properties.Settings.Default.UpdateUrl))
				{
					var updateInfo = await mgr.CheckForUpdate();
					if (updateInfo.ReleasesToApply.Any())
					{
						UpdateVersion = String.Format("{0}.{1}.{2}",
							updateInfo.FutureReleaseEntry.Version.Version.Major,
							updateInfo.FutureReleaseEntry.Version.Version.Minor,
							updateInfo.FutureReleaseEntry.Version.Version.Build);

						HasUpdate = true;
					}
				}
			}
			catch (Exception)
			{
				// Shrug - try again later
			}
		}
		private async void UpdateNow_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Hiding the update button while downloading prevents a second concurrent
				// UpdateApp; the catch block shows it again.
				HasUpdate = false;
				IsUpdating = true;

				using (UpdateManager mgr = new UpdateManager(Properties.Settings.Default.UpdateUrl))
				{
					await mgr.UpdateApp();
					IsUpdating = false;
					UpdateReady = true;
				}
			}
			catch (Exception)
			{
				// Shrug - try again later: the update button comes back.
				IsUpdating = false;
				HasUpdate = true;
			}
		}
		private void LaunchUpdate_Click(object sender, RoutedEventArgs e)
		{
			// Restarts into the version installed by UpdateApp; reachable once UpdateReady is set.
			UpdateManager.RestartApp();
		}
		#endregion Update Handling

		private void CloseCmd_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}
		private void CloseCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		// Show the license terms
		//
		private void AboutCmd_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var interophelper = new WindowInteropHelper(this);
			var licensing = Type.GetType("PridaLor.Licensing");
			var flags = BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static;
			licensing.InvokeMember("ShowLicenseInformation", flags, null, null, new object[] { interophelper.Handle });
			// Re-checked after the dialog so LicenseGood reflects anything changed there.
			LicenseGood = (bool)licensing.InvokeMember("IsLicensed", flags, null, null, new object[] { interophelper.Handle, false });
		}

		// Show the options dialog
		// 
		private void OptionsCmd_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var optionsdialog = new Options();
			optionsdialog.Owner = this;
			optionsdialog.ShowDialog();

			// The options dialog can toggle FastProcessingMode, which the title shows.
			ResetTitle();
		}

		// Enable/Disable the Start button
		// 
		private void StartCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Disabled by default; stays disabled when no tab is selected.
			e.CanExecute = false;

			var tab = AllTabs.SelectedItem as TabItem;
			if (tab == null)
			{
				return;
			}

			var processor = tab.Tag as IProcessor;
			// Each CanExecute query also copies the processor's error message into ErrorText, so
			// the shown error follows the selected tab.
			e.CanExecute = processor.CanStart;
			ErrorText = processor.ErrorMessage;
		}

		// Start the comparison
		// 
		private void StartCmd_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// A fresh results window is exported per run and released after its modal dialog
			// closes. It is also stored on App for code outside this window.
			var results = App.Container.GetExport<IResultsWindow>();
			results.Value.ToDo = (AllTabs.SelectedItem as TabItem).Tag as IProcessor;
			App.resultswindow = results.Value;

			var resultswindow = results.Value as Window;
			resultswindow.Owner = this;
			resultswindow.ShowDialog();

			App.Container.ReleaseExport(results);
		}

		// Save the window layout
		//
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Placement is saved on Closing, while the window still has its position and size.
			Settings.PutString(SECTION_NAME, PLACEMENT, Placement.GetPlacement(this));
		}
		private void Window_Closed(object sender, EventArgs e)
		{
			Settings.PutInt(SECTION_NAME, SELECTED_TAB, AllTabs.SelectedIndex);
			// Setting CanClose first lets the application's main window close, which ends the app
			// along with this window.
			var win = Application.Current.MainWindow as ImageViewer;
			win.CanClose = true;
			win.Close();
		}

		private void PrimerCmd_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Window helper = new HelpViewer();
			helper.Owner = this;
			helper.ShowDialog();
		}
		private void VideoHelpCmd_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Window helper = new VideoViewer();
			helper.Owner = this;
			helper.ShowDialog();
		}

		// Open a DPDF file and load results
		// 
		private void OpenBundleCmd_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;

			VistaOpenFileDialog openDlg = new VistaOpenFileDialog();
			openDlg.DefaultExt = ".dpdf";
			openDlg.Filter = "DeltaPDF Portable Results (*.dpdf)|*.dpdf|All Files (*.*)|*.*";

			// ShowDialog returns a nullable bool, and false means the user cancelled.
			if (openDlg.ShowDialog().Value == false)
			{
				return;
			}

			App.ReOpenNewBundleInResultWindow(openDlg.FileName);
		}

		#region INotifyPropertyChanged
		/// <summary>
		/// The attribute targets the event's backing field, so delegate subscribers are not
		/// serialized.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void OnPropertyChanged(string propertyName)
		{
			// Copying to a local keeps a handler removed between the null check and the call from
			// causing a null invocation.
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion INotifyPropertyChanged
	} // end of class MainWindow
}
