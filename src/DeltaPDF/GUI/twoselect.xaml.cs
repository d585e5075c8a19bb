/*
 * A WPF user control that collects two text values, such as two file paths, and four comparison
 * checkboxes, and passes each change to optional callbacks. Every public property keeps a backing
 * field and raises PropertyChanged only when the new value differs. On each Loaded the property
 * values are copied into the named child controls, and on the first Loaded value watchers are
 * attached so later edits flow back into the properties and then into the matching callback. A
 * shared ISettings object, resolved lazily from App.Container, backs the IgnoreBookmarks and
 * revision-cloud options. The browse command hands a text box's text to BrowseFunction and writes
 * the returned text back, which in turn triggers the watchers.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace PridaLor.DeltaPDF.GUI
{
   /// <summary>
   /// Two input selection control
   /// </summary>
   public partial class TwoSelect : System.Windows.Controls.UserControl, INotifyPropertyChanged
   {
      /// <summary>
      /// Backing fields; the values set on them before the control loads are what Loaded copies
      /// into the child controls.
      /// </summary>
      private string _description;
      private string _labelOne;
      private string _labelTwo;
      private string _valueOne;
      private string _valueTwo;
      private string _browseButtonResource;
      /// <summary>
      /// Receives the current text of the text box that raised the browse command and returns the
      /// text to show in its place.
      /// </summary>
      private Func<string, string> _browseFunction;
      private Action<string> _valueOneChanged;
      private Action<string> _valueTwoChanged;
      private Action<bool> _ignoreSizeDifferencesChanged;
      private bool _ignoreSizeDifferences;
      private Action<bool> _ignoreTimestampDifferencesChanged;
      private bool _ignoreTimestampDifferences;
      private bool _showIgnoreTimestampDifferences;
      private bool _invertOutput;
      private Action<bool> _invertOutputChanged;
      private bool _showHighlights;
      private Action<bool> _showHighlightsChanged;
      private bool _canChangeSettings;
      /// <summary>
      /// Set on the first Loaded so the six value watchers are attached once, even though Loaded
      /// can run many times.
      /// </summary>
      private bool _valueChangedHandlersAdded;
      private bool _enableRevisionCloudCheckbox;
      /// <summary>
      /// Null until first needed; it is filled from App.Container by the Loaded handler or by the
      /// IgnoreBookmarks getter.
      /// </summary>
      private ISettings _settings;

      public event PropertyChangedEventHandler PropertyChanged;

      public string Description
      {
         get { return _description; }
         set
         {
            // Ordinal comparison treats two nulls as equal, so assigning the current value, null
            // included, raises no event.
            if (string.Equals(_description, value, StringComparison.Ordinal)) return;
            _description = value;
            OnPropertyChanged(nameof(Description));
         }
      }

      public string LabelOne
      {
         get { return _labelOne; }
         set
         {
            if (string.Equals(_labelOne, value, StringComparison.Ordinal)) return;
            _labelOne = value;
            OnPropertyChanged(nameof(LabelOne));
         }
      }

      public string LabelTwo
      {
         get { return _labelTwo; }
         set
         {
            if (string.Equals(_labelTwo, value, StringComparison.Ordinal)) return;
            _labelTwo = value;
            OnPropertyChanged(nameof(LabelTwo));
         }
      }

      public string ValueOne
      {
         get { return _valueOne; }
         set
         {
            if (string.Equals(_valueOne, value, StringComparison.Ordinal)) return;
            _valueOne = value;
            OnPropertyChanged(nameof(ValueOne));
         }
      }

      public string ValueTwo
      {
         get { return _valueTwo; }
         set
         {
            if (string.Equals(_valueTwo, value, StringComparison.Ordinal)) return;
            _valueTwo = value;
            OnPropertyChanged(nameof(ValueTwo));
         }
      }

      public string BrowseButtonResource
      {
         get { return _browseButtonResource; }
         set
         {
            if (string.Equals(_browseButtonResource, value, StringComparison.Ordinal)) return;
            _browseButtonResource = value;
            OnPropertyChanged(nameof(BrowseButtonResource));
         }
      }

      public Func<string, string> BrowseFunction
      {
         get { return _browseFunction; }
         set
         {
            // Delegate equality compares target and method, so a new delegate for the same method
            // on the same object counts as unchanged and does not notify.
            if (Equals(_browseFunction, value)) return;
            _browseFunction = value;
            OnPropertyChanged(nameof(BrowseFunction));
         }
      }

      public Action<string> ValueOneChanged
      {
         get { return _valueOneChanged; }
         set
         {
            if (Equals(_valueOneChanged, value)) return;
            _valueOneChanged = value;
            OnPropertyChanged(nameof(ValueOneChanged));
         }
      }

      public Action<string> ValueTwoChanged
      {
         get { return _valueTwoChanged; }
         set
         {
            if (Equals(_valueTwoChanged, value)) return;
            _valueTwoChanged = value;
            OnPropertyChanged(nameof(ValueTwoChanged));
         }
      }

      public Action<bool> IgnoreSizeDifferencesChanged
      {
         get { return _ignoreSizeDifferencesChanged; }
         set
         {
            if (Equals(_ignoreSizeDifferencesChanged, value)) return;
            _ignoreSizeDifferencesChanged = value;
            OnPropertyChanged(nameof(IgnoreSizeDifferencesChanged));
         }
      }

      public bool IgnoreSizeDifferences
      {
         get { return _ignoreSizeDifferences; }
         set
         {
            if (_ignoreSizeDifferences == value) return;
            _ignoreSizeDifferences = value;
            OnPropertyChanged(nameof(IgnoreSizeDifferences));
         }
      }

      public Action<bool> IgnoreTimestampDifferencesChanged
      {
         get { return _ignoreTimestampDifferencesChanged; }
         set
         {
            if (Equals(_ignoreTimestampDifferencesChanged, value)) return;
            _ignoreTimestampDifferencesChanged = value;
            OnPropertyChanged(nameof(IgnoreTimestampDifferencesChanged));
         }
      }

      public bool IgnoreTimestampDifferences
      {
         get { return _ignoreTimestampDifferences; }
         set
         {
            if (_ignoreTimestampDifferences == value) return;
            _ignoreTimestampDifferences = value;
            OnPropertyChanged(nameof(IgnoreTimestampDifferences));
         }
      }

      public bool ShowIgnoreTimestampDifferences
      {
         get { return _showIgnoreTimestampDifferences; }
         set
         {
            if (_showIgnoreTimestampDifferences == value) return;
            _showIgnoreTimestampDifferences = value;
            OnPropertyChanged(nameof(ShowIgnoreTimestampDifferences));
         }
      }

      public bool InvertOutput
      {
         get { return _invertOutput; }
         set
         {
            if (_invertOutput == value) return;
            _invertOutput = value;
            OnPropertyChanged(nameof(InvertOutput));
         }
      }

      public Action<bool> InvertOutputChanged
      {
         get { return _invertOutputChanged; }
         set
         {
            if (Equals(_invertOutputChanged, value)) return;
            _invertOutputChanged = value;
            OnPropertyChanged(nameof(InvertOutputChanged));
         }
      }

      public bool ShowHighlights
      {
         get { return _showHighlights; }
         set
         {
            if (_showHighlights == value) return;
            _showHighlights = value;
            OnPropertyChanged(nameof(ShowHighlights));
         }
      }

      public Action<bool> ShowHighlightsChanged
      {
         get { return _showHighlightsChanged; }
         set
         {
            if (Equals(_showHighlightsChanged, value)) return;
            _showHighlightsChanged = value;
            OnPropertyChanged(nameof(ShowHighlightsChanged));
         }
      }

      public bool CanChangeSettings
      {
         get { return _canChangeSettings; }
         set
         {
            if (_canChangeSettings == value) return;
            _canChangeSettings = value;
            OnPropertyChanged(nameof(CanChangeSettings));
         }
      }

      public bool EnableRevisionCloudCheckbox
      {
         get { return _enableRevisionCloudCheckbox; }
         set
         {
            if (_enableRevisionCloudCheckbox == value) return;
            _enableRevisionCloudCheckbox = value;
            OnPropertyChanged(nameof(EnableRevisionCloudCheckbox));
         }
      }

      /// <summary>
      /// Private, because it only caches the settings source for this control.
      /// </summary>
      private ISettings Settings
      {
         get { return _settings; }
         set
         {
            if (Equals(_settings, value)) return;
            _settings = value;
            // IgnoreBookmarks is read from the settings, so swapping the settings object also
            // changes that property's value and must notify it.
            OnPropertyChanged(nameof(IgnoreBookmarks));
            OnPropertyChanged(nameof(Settings));
         }
      }

      public TwoSelect()
      {
         InitializeComponent();
      }

      public bool IgnoreBookmarks
      {
         get
         {
            // Resolving here sets Settings, which itself raises PropertyChanged for
            // IgnoreBookmarks while that same property is being read.
            if (Settings == null) Settings = App.Container.GetExport<ISettings>().Value;
            return Settings.GetBool(@"General", @"IgnoreBookmarks", false);
         }
         set
         {
            // Comparing through the getter resolves Settings first, so PutBool below never runs
            // with Settings still null, and an unchanged value writes nothing.
            if (Equals(IgnoreBookmarks, value)) return;
            Settings.PutBool(@"General", @"IgnoreBookmarks", value);
            OnPropertyChanged(nameof(IgnoreBookmarks));
         }
      }

      private void TwoSelect_Loaded(object sender, System.Windows.RoutedEventArgs e)
      {
         if (Settings == null) Settings = App.Container.GetExport<ISettings>().Value;
         // Settings stored on the network may be changed only when that location is writable;
         // local settings can always be changed.
         CanChangeSettings = !Settings.IsNetworkIni || Settings.IsNetworkWriteable;
         // Runs on every Loaded, so the controls are reset to the property values; the watchers
         // keep those properties in step with user edits, so the latest edits come back.
         DescriptionText.Text = Description;
         Label1.Text = LabelOne;
         Label2.Text = LabelTwo;
         Input1.Text = ValueOne;
         Input2.Text = ValueTwo;
         IgnoreSizeDifferencesCheckbox.IsChecked = IgnoreSizeDifferences;
         IgnoreTimestampDifferencesCheckbox.IsChecked = IgnoreTimestampDifferences;
         InvertCheckbox.IsChecked = InvertOutput;
         ShowHighlightsCheckbox.IsChecked = ShowHighlights;

         // The revision-cloud checkbox is enabled only while fast processing mode is off;
         // FastProcessingChanged and RefreshOptions update the same flag later.
         EnableRevisionCloudCheckbox = !Settings.GetBool(@"General", @"FastProcessingMode", false);

         if (!string.IsNullOrEmpty(BrowseButtonResource))
         {
            var logo = new System.Windows.Media.Imaging.BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri(BrowseButtonResource, UriKind.RelativeOrAbsolute);
            logo.EndInit();
         }

         // Loaded runs again each time the control is shown again, but the handlers are added once.
         if (_valueChangedHandlersAdded) return;
         _valueChangedHandlersAdded = true;
         // AddValueChanged watches TextBox.Text on this one instance; the descriptor is captured
         // by the lambda so it can read the new value.
         var valueOneTextDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.TextBox.TextProperty, typeof(System.Windows.Controls.TextBox));
         valueOneTextDescriptor.AddValueChanged(Input1, (a, b) =>
         {
            // The property is updated before the callback runs, so the callback gets the new text;
            // the callback runs even when the property setter finds no change.
            ValueOne = (string)valueOneTextDescriptor.GetValue(Input1);
            if (ValueOneChanged != null) ValueOneChanged(ValueOne);
         });

         var valueTwoTextDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.TextBox.TextProperty, typeof(System.Windows.Controls.TextBox));
         valueTwoTextDescriptor.AddValueChanged(Input2, (a, b) =>
         {
            ValueTwo = (string)valueTwoTextDescriptor.GetValue(Input2);
            if (ValueTwoChanged != null) ValueTwoChanged(ValueTwo);
         });

         // The checkbox watchers follow the same pattern, watching IsChecked and firing their
         // callback after the matching property is updated.
         var ignoreSizeDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, typeof(System.Windows.Controls.CheckBox));
         ignoreSizeDescriptor.AddValueChanged(IgnoreSizeDifferencesCheckbox, (a, b) =>
         {
            IgnoreSizeDifferences = (bool)ignoreSizeDescriptor.GetValue(IgnoreSizeDifferencesCheckbox);
            if (IgnoreSizeDifferencesChanged != null) IgnoreSizeDifferencesChanged(IgnoreSizeDifferences);
         });

         var ignoreTimestampDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, typeof(System.Windows.Controls.CheckBox));
         ignoreTimestampDescriptor.AddValueChanged(IgnoreTimestampDifferencesCheckbox, (a, b) =>
         {
            IgnoreTimestampDifferences = (bool)ignoreTimestampDescriptor.GetValue(IgnoreTimestampDifferencesCheckbox);
            if (IgnoreTimestampDifferencesChanged != null) IgnoreTimestampDifferencesChanged(IgnoreTimestampDifferences);
         });

         var invertDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, typeof(System.Windows.Controls.CheckBox));
         invertDescriptor.AddValueChanged(InvertCheckbox, (a, b) =>
         {
            InvertOutput = (bool)invertDescriptor.GetValue(InvertCheckbox);
            if (InvertOutputChanged != null) InvertOutputChanged(InvertOutput);
         });

         var showHighlightsDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, typeof(System.Windows.Controls.CheckBox));
         showHighlightsDescriptor.AddValueChanged(ShowHighlightsCheckbox, (a, b) =>
         {
            ShowHighlights = (bool)showHighlightsDescriptor.GetValue(ShowHighlightsCheckbox);
            if (ShowHighlightsChanged != null) ShowHighlightsChanged(ShowHighlights);
         });
      }

      private void Browse_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         // With no BrowseFunction set, the command does nothing.
         if (BrowseFunction != null)
         {
            // The text box is taken from the event's original source, so one handler serves both
            // inputs.
            var txtbx = e.OriginalSource as System.Windows.Controls.TextBox;
            var txt = txtbx.Text;
            // Example: Input1 holds "a.pdf" and the function returns "b.pdf"; the text box is set
            // to "b.pdf", its watcher sets ValueOne and calls ValueOneChanged with "b.pdf".
            txt = BrowseFunction(txt); // BROWSER - called to select input and output files
            if (txtbx.Text != txt) txtbx.Text = txt; // the function should set the control, but cover for that assumption
         }
      }

      /// <summary>
      /// Meant to be passed as a callback; a value of true disables the revision-cloud checkbox,
      /// false enables it.
      /// </summary>
      public void FastProcessingChanged(bool value) { EnableRevisionCloudCheckbox = !value; }

      /// <summary>
      /// Reads the fast processing setting again without resolving Settings, so it relies on Loaded
      /// or the IgnoreBookmarks getter having resolved it first.
      /// </summary>
      public void RefreshOptions() { EnableRevisionCloudCheckbox = !Settings.GetBool(@"General", @"FastProcessingMode", false); }

      /// <summary>
      /// Virtual so a derived control can change how notifications are raised; every property
      /// setter in this control goes through it.
      /// </summary>
      public virtual void OnPropertyChanged(string propertyName)
      {
         // The handler is copied to a local so a subscriber removed between the null check and the
         // call cannot leave a null delegate to invoke.
         var handler = PropertyChanged;
         if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
      }
   }
}
