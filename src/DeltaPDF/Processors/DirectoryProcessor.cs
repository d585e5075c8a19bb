/*
 * Compares two folders file by file for the comparison window, as a MEF-exported IProcessor.
 * TabPage builds a TwoSelect control from stored settings, and its callbacks write each user
 * change back to settings and to the matching property. CanStart validates the two paths and fills
 * ErrorMessage. PreProcess then pairs files by lower-cased name and returns them sorted. Process
 * and ReProcess hand the pairs to FileProcessor with the current Invert and DoHighlight flags.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

using PridaLor.DeltaPDF.GUI;

using Ookii.Dialogs.Wpf;

namespace PridaLor.DeltaPDF.Processors {
	/// <summary>
	/// MEF exports this class under the contract name "Directory" as an IProcessor, and the Shared
	/// policy gives one instance per container, so every importer sees the same state.
	/// </summary>
	[Export("Directory", typeof(IProcessor))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class DirectoryProcessor : IProcessor, INotifyPropertyChanged {
		#region Constants
		/// <summary>
		/// Names the settings section that all of this processor's values are read from and written
		/// to.
		/// </summary>
		private const string SECTION_NAME = "DirectoryProcessor";
		private const string FIRST_LOCATION = "DirOne";
		private const string SECOND_LOCATION = "DirTwo";

		/// <summary>
		/// These key strings equal their property names, so the setters for IgnoreSizeDifferences
		/// and IgnoreTimestampDifferences also pass them to OnPropertyChanged as property names.
		/// </summary>
		private const string IGNORESIZEDIFFERENCES = "IgnoreSizeDifferences";
		private const string IGNORETIMESTAMPDIFFERENCES = "IgnoreTimestampDifferences";
		private const string INVERT = "InvertOutput";
		private const string DOHIGHLIGHT = "ShowHighlights";
		#endregion

		#region Fields
		private ISettings settings;
		private IHandlers handlers;
		private string first;

		private string second;

		private bool ignoreSizeDifferences;

		private bool ignoreTimestampDifferences;

		private bool invert;
		private bool doHighlight;
		private bool isSelected;
		private int index;
		private string errorMessage;
		#endregion

		#region Properties
		/// <summary>
		/// MEF sets this property on composition, and TabPage and ReProcess read it. It must be set
		/// before either is used.
		/// </summary>
		[Import]
		private ISettings Settings {
			get {
				return this.settings;
			}

			set {
				if (Object.Equals(this.settings, value)) {
					return;
				}

				this.settings = value;
				// TabPage is rebuilt from settings on every read, so a new settings object changes
				// what it returns.
				this.OnPropertyChanged("TabPage");
				this.OnPropertyChanged("Settings");
			}
		}

		[Import(typeof(IHandlers))]
		private IHandlers Handlers {
			get {
				return this.handlers;
			}

			set {
				if (Object.Equals(this.handlers, value)) {
					return;
				}

				this.handlers = value;
				this.OnPropertyChanged("Handlers");
			}
		}

		public string First {
			get {
				return this.first;
			}

			set {
				if (String.Equals(this.first, value, StringComparison.Ordinal)) {
					return;
				}

				this.first = value;
				// CanStart is computed from First, so a change here must also announce a change to
				// CanStart.
				this.OnPropertyChanged("CanStart");
				this.OnPropertyChanged("First");
			}
		}

		public string Second {
			get {
				return this.second;
			}

			set {
				if (String.Equals(this.second, value, StringComparison.Ordinal)) {
					return;
				}

				this.second = value;
				this.OnPropertyChanged("CanStart");
				this.OnPropertyChanged("Second");
			}
		}

		public bool IgnoreSizeDifferences {
			get {
				return this.ignoreSizeDifferences;
			}
			set {
				if (this.ignoreSizeDifferences == value) {
					return;
				}

				this.ignoreSizeDifferences = value;
				this.OnPropertyChanged(IGNORESIZEDIFFERENCES);
			}
		}

		public bool IgnoreTimestampDifferences {
			get {
				return this.ignoreTimestampDifferences;
			}
			set {
				if (this.ignoreTimestampDifferences == value) {
					return;
				}

				this.ignoreTimestampDifferences = value;
				this.OnPropertyChanged(IGNORETIMESTAMPDIFFERENCES);
			}
		}

		public bool Invert {
			get {
				return this.invert;
			}
			set {
				if (this.invert == value) {
					return;
				}

				this.invert = value;
				this.OnPropertyChanged("Invert");
			}
		}

		public bool DoHighlight {
			get {
				return this.doHighlight;
			}
			set {
				if (this.doHighlight == value) {
					return;
				}

				this.doHighlight = value;
				this.OnPropertyChanged("DoHighlight");
			}
		}

		public string ShortName {
			get {
				return "directories";
			}
		}

		public double Order {
			get {
				return 20;
			}
		}

		public string Title {
			get {
				return "Folders with Files";
			}
		}

		public bool IsSelected {
			get {
				return this.isSelected;
			}

			set {
				if (this.isSelected == value) {
					return;
				}

				this.isSelected = value;
				this.OnPropertyChanged("IsSelected");
			}
		}

		public int Index {
			get {
				return this.index;
			}
			set {
				if (this.index == value) {
					return;
				}

				this.index = value;
				this.OnPropertyChanged("Index");
			}
		}

		public string ErrorMessage {
			get {
				return this.errorMessage;
			}

			set {
				if (String.Equals(this.errorMessage, value, StringComparison.Ordinal)) {
					return;
				}

				this.errorMessage = value;
				this.OnPropertyChanged("ErrorMessage");
			}
		}

		public Control TabPage {
			get {
				// Each read builds a new control and reloads every value from settings, which also
				// overwrites the matching properties of this object.
				var ret = new TwoSelect {
					LabelOne = "Original:",
					LabelTwo = "Changed:",
					BrowseButtonResource = "/Resources/folder.png",
					Description = "To compare two folders, fill in the paths below or use the browse buttons to find the folders. The filenames within the folders must exactly match.",
					BrowseFunction = Browse
				};

				var path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
				var path1 = Path.Combine(path, "Sample\\original");
				var path2 = Path.Combine(path, "Sample\\changed");
				// Both sample folders beside the running executable must exist for them to be the
				// defaults. Otherwise both sides default to the user's Documents folder.
				if (!Directory.Exists(path1) || !Directory.Exists(path2)) {
					path1 = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					path2 = path1;
				}

				ret.ValueOne = this.First = this.Settings.GetString(SECTION_NAME, FIRST_LOCATION, path1, true);
				ret.ValueTwo = this.Second = this.Settings.GetString(SECTION_NAME, SECOND_LOCATION, path2, true);

				// The defaults are size and timestamp differences ignored, output not inverted,
				// and highlights shown.
				ret.IgnoreSizeDifferences = this.IgnoreSizeDifferences = this.Settings.GetBool(SECTION_NAME, IGNORESIZEDIFFERENCES, true, false);
				ret.IgnoreTimestampDifferences = this.IgnoreTimestampDifferences = this.Settings.GetBool(SECTION_NAME, IGNORETIMESTAMPDIFFERENCES, true, false);
				ret.InvertOutput = this.Invert = this.Settings.GetBool(SECTION_NAME, INVERT, false, false);
				ret.ShowHighlights = this.DoHighlight = this.Settings.GetBool(SECTION_NAME, DOHIGHLIGHT, true, false);
				ret.ShowIgnoreTimestampDifferences = true;

				// Each callback stores the new value before it updates the property, so the choice
				// is kept for the next TabPage read.
				ret.ValueOneChanged = (val) => {
					this.Settings.PutString(SECTION_NAME, FIRST_LOCATION, val, true);
					this.First = val;
				};
				ret.ValueTwoChanged = (val) => {
					this.Settings.PutString(SECTION_NAME, SECOND_LOCATION, val, true);
					this.Second = val;
				};
				ret.IgnoreSizeDifferencesChanged = (val) => {
					this.Settings.PutBool(SECTION_NAME, IGNORESIZEDIFFERENCES, val, false);
					this.IgnoreSizeDifferences = val;
				};
				ret.IgnoreTimestampDifferencesChanged = (val) => {
					this.Settings.PutBool(SECTION_NAME, IGNORETIMESTAMPDIFFERENCES, val, false);
					this.IgnoreTimestampDifferences = val;
				};
				ret.InvertOutputChanged = (val) => {
					this.Settings.PutBool(SECTION_NAME, INVERT, val, false);
					this.Invert = val;
				};
				ret.ShowHighlightsChanged = (val) => {
					this.Settings.PutBool(SECTION_NAME, DOHIGHLIGHT, val, false);
					this.DoHighlight = val;
				};

				return ret;
			}
		}

		/// <summary>
		/// Picks the folder the dialog starts in: Documents when the value is empty, the value
		/// itself when it is an existing folder, or else its parent when that exists.
		/// </summary>
		private string Browse(string val) {
			var dialog = new VistaFolderBrowserDialog();

			if (String.IsNullOrEmpty(val)) {
				dialog.SelectedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
			} else if (Directory.Exists(val)) {
				dialog.SelectedPath = val;
			} else {
				if (Directory.Exists(Path.GetDirectoryName(val))) {
					dialog.SelectedPath = Path.GetDirectoryName(val);
				}
			}

			// A cancelled dialog returns the value passed in, so the text box keeps its contents.
			if (dialog.ShowDialog() == false) {
				return val;
			}

			return dialog.SelectedPath;
		}

		/// <summary>
		/// The checks run in order and the first failure sets ErrorMessage. For example, "C:\Docs"
		/// against "c:\docs" stops at the sameness check before any disk access. Reading this
		/// property also clears ErrorMessage when every check passes.
		/// </summary>
		public bool CanStart {
			get {
				if (String.IsNullOrEmpty(this.First)) {
					this.ErrorMessage = "Original folder can not be empty";
					return false;
				}

				if (String.IsNullOrEmpty(this.Second)) {
					this.ErrorMessage = "Changed folder can not be empty";
					return false;
				}

				// Windows paths ignore letter case, so "C:\A" and "c:\a" are the same folder.
				if (String.Compare(this.First, this.Second, true) == 0) {
					this.ErrorMessage = "Folders can not be the same";
					return false;
				}

				if (!Directory.Exists(this.First)) {
					this.ErrorMessage = "Original folder does not exist";
					return false;
				}

				if (!Directory.Exists(this.Second)) {
					this.ErrorMessage = "Changed folder does not exist";
					return false;
				}

				this.ErrorMessage = String.Empty;
				return true;
			}
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Lists only the top-level files of each folder and keeps those that Handlers has a
		/// handler for. The result has one entry for each kept file of the first folder, plus one
		/// for each file that is only in the second folder.
		/// </summary>
		public ObservableCollection<ComparisonResults> PreProcess() {
			var results = new ObservableCollection<ComparisonResults>();

			// These are deferred queries. Each enumeration lists the folder again and queries a
			// handler for each file again.
			var files1 = Directory.GetFiles(this.First).Select(filename => new {
				filename,
				handler = this.Handlers.GetHandlerFor(filename)
			}).Where(a => a.handler != null).Select(a => new FileAndHandler {
				Filename = Path.GetFileName(a.filename).ToLower(),
				Handler = a.handler
			});

			var files2 = Directory.GetFiles(this.Second).Select(filename => new {
				filename,
				handler = this.Handlers.GetHandlerFor(filename)
			}).Where(a => a.handler != null).Select(a => new FileAndHandler {
				Filename = Path.GetFileName(a.filename).ToLower(),
				Handler = a.handler
			});

			foreach (var file1 in files1) {
				// With this flag on, a file whose same-named partner in the second folder has an
				// identical last-write time gets no result. If the partner is missing, the file is
				// still listed.
				if (this.IgnoreTimestampDifferences) {
					var loc1 = Path.Combine(this.First, file1.Filename);
					var loc2 = Path.Combine(this.Second, file1.Filename);
					if (File.Exists(loc2)) {
						var dt1 = File.GetLastWriteTime(loc1);
						var dt2 = File.GetLastWriteTime(loc2);
						if (dt1 == dt2) {
							continue;
						}
					}
				}

				var result = new ComparisonResults();
				result.First = Path.Combine(this.First, file1.Filename);
				result.Second = Path.Combine(this.Second, file1.Filename);
				result.DisplayName = result.FirstName;
				results.Add(result);
			}

			// Adds the files that exist only in the second folder. Their First path points at a
			// file that is not in the first folder.
			foreach (var file2 in files2.Where(f2 => !files1.Any(f1 => f1.Filename == f2.Filename))) {
				var result = new ComparisonResults();
				result.First = Path.Combine(this.First, file2.Filename);
				result.Second = Path.Combine(this.Second, file2.Filename);
				result.DisplayName = file2.Filename;
				results.Add(result);
			}

			// Sorts by the first folder's path. Since every entry shares the same folder prefix,
			// this amounts to sorting by file name.
			return new ObservableCollection<ComparisonResults>(results.OrderBy(c => c.First));
		}

		public void Process(ObservableCollection<ComparisonResults> results, Func<bool> shouldquit) {
			// The comparison work happens in FileProcessor. This method passes the current flags
			// at the moment of the call.
			FileProcessor.ProcessResults(this.Handlers, this.Invert, this.DoHighlight, results, shouldquit);
		}

		public void ReProcess(ObservableCollection<ComparisonResults> results, Func<bool> shouldquit) {
			FileProcessor.ReProcessResults(results, shouldquit, this.Invert, this.DoHighlight, this.Settings);
		}

		/// <summary>
		/// Rereads the flag from settings with the same default of true that TabPage uses.
		/// </summary>
		public void SetIgnoreSizeDifferencesUsingINI() {
			this.IgnoreSizeDifferences = this.Settings.GetBool(SECTION_NAME, IGNORESIZEDIFFERENCES, true, false);
		}

		public void SetIgnoreTimestampDifferencesUsingINI() {
			this.IgnoreTimestampDifferences = this.Settings.GetBool(SECTION_NAME, IGNORETIMESTAMPDIFFERENCES, true, false);
		}
		#endregion

		#region PropertyChanged classes

		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void OnPropertyChanged(string propertyName) {
			// Copying the delegate to a local first keeps a subscriber that unsubscribes on
			// another thread from leaving a null delegate between the check and the call.
			var handler = this.PropertyChanged;
			if (handler != null) {
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion

		/// <summary>
		/// Pairs a lower-cased file name with the handler chosen for it.
		/// </summary>
		public class FileAndHandler : IEquatable<FileAndHandler> {

			public string Filename {
				get;
				set;
			}

			public IFileHandler Handler {
				get;
				set;
			}

			#region IEquatable

			/// <summary>
			/// Two instances count as equal when they are the same object or their file names
			/// match. The handler is not compared.
			/// </summary>
			public bool Equals(FileAndHandler other) {
				if (this == other) {
					return true;
				}

				if (Filename == other.Filename) {
					return true;
				}

				return false;
			}

			#endregion

			#region Hash code

			/// <summary>
			/// Combines the file name and handler hashes with XOR, counting a null member as 0.
			/// </summary>
			public int GetHashCode(FileAndHandler obj) {
				var hashFilename = obj.Filename == null ? 0 : obj.Filename.GetHashCode();
				var hashHandler = obj.Handler == null ? 0 : obj.Handler.GetHashCode();

				return hashFilename
					   ^ hashHandler;
			}

			#endregion
		}
	}
}
