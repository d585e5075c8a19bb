/*
 * Drives a WPF help window that pairs a topic tree with a video player and a text pane. The
 * constructor loads the topic tree from a JSON file beside the executing assembly and marks the
 * top-level topics as roots. A topic is picked from the tree or by a name path through SetTopics;
 * the code then finds a video file for it and plays it at the topic's offset, or hides the player
 * and shows help text instead. A 250 ms DispatcherTimer moves the position slider along with
 * playback, and while that timer is stopped, slider changes seek the player instead. Window
 * placement is restored from settings on load and saved on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// Interaction logic for VideoViewer.xaml
    /// </summary>
    public partial class VideoViewer : INotifyPropertyChanged
    {
        /// <summary>
        /// One node of the help tree. When Filename or Text is empty, the lookups below take it
        /// from the nearest ancestor that has one, and Offset picks the start point inside that
        /// video.
        /// </summary>
        public class HelpFile : INotifyPropertyChanged
        {
            private string _name;
            public string Name
            {
                get { return _name; }
                set
                {
                    if (string.Equals(_name, value, StringComparison.Ordinal)) return;
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }

            private string _filename;
            public string Filename
            {
                get { return _filename; }
                set
                {
                    if (string.Equals(_filename, value, StringComparison.Ordinal)) return;
                    _filename = value;
                    OnPropertyChanged("Filename");
                }
            }

            private string _text;
            public string Text
            {
                get { return _text; }
                set
                {
                    if (string.Equals(_text, value, StringComparison.Ordinal)) return;
                    _text = value;
                    OnPropertyChanged("Text");
                }
            }

            private TimeSpan? _offset;
            public TimeSpan? Offset
            {
                get { return _offset; }
                set
                {
                    if (Equals(_offset, value)) return;
                    _offset = value;
                    OnPropertyChanged("Offset");
                }
            }

            private List<HelpFile> _subhelp;
            public List<HelpFile> SubHelp
            {
                get { return _subhelp; }
                set
                {
                    if (Equals(_subhelp, value)) return;
                    _subhelp = value;
                    // IsSubRoot and IsChild are computed from SubHelp, so replacing the list also
                    // notifies them. Adding items to the existing list raises no notification.
                    OnPropertyChanged("IsSubRoot");
                    OnPropertyChanged("IsChild");
                    OnPropertyChanged("SubHelp");
                }
            }

            private bool _isselected;
            public bool IsSelected
            {
                get { return _isselected; }
                set
                {
                    if (_isselected == value) return;
                    _isselected = value;
                    OnPropertyChanged("IsSelected");
                }
            }

            private bool _isexpanded;
            public bool IsExpanded
            {
                get { return _isexpanded; }
                set
                {
                    if (_isexpanded == value) return;
                    _isexpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }

            private bool _isroot;
            public bool IsRoot
            {
                get { return _isroot; }
                set
                {
                    if (_isroot == value) return;
                    _isroot = value;
                    OnPropertyChanged("IsSubRoot");
                    OnPropertyChanged("IsRoot");
                }
            }

            /// <summary>
            /// IsSubRoot is true for a non-top-level node that has children, and IsChild is true
            /// for a node with no children.
            /// </summary>
            public bool IsSubRoot { get { return !IsRoot && SubHelp.Any(); } }
            public bool IsChild { get { return !SubHelp.Any(); } }

            public HelpFile()
            {
                // Starts with an empty list, so when the JSON omits SubHelp for a node, the Any
                // and Contains calls still have a list to read.
                SubHelp = new List<HelpFile>();
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public virtual void OnPropertyChanged(string propertyName)
            {
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The deserialized form of the help JSON. This window reads only its HelpFiles list, which
        /// holds the top-level topics.
        /// </summary>
        public class HelpData : INotifyPropertyChanged
        {
            private string _debugpath;
            public string DebugPath
            {
                get { return _debugpath; }
                set
                {
                    if (string.Equals(_debugpath, value, StringComparison.Ordinal)) return;
                    _debugpath = value;
                    OnPropertyChanged("DebugPath");
                }
            }

            private string _releasepath;
            public string ReleasePath
            {
                get { return _releasepath; }
                set
                {
                    if (string.Equals(_releasepath, value, StringComparison.Ordinal)) return;
                    _releasepath = value;
                    OnPropertyChanged("ReleasePath");
                }
            }

            private string _auspath;
            public string AUSPath
            {
                get { return _auspath; }
                set
                {
                    if (string.Equals(_auspath, value, StringComparison.Ordinal)) return;
                    _auspath = value;
                    OnPropertyChanged("AUSPath");
                }
            }

            private string _eurpath;
            public string EURPath
            {
                get { return _eurpath; }
                set
                {
                    if (string.Equals(_eurpath, value, StringComparison.Ordinal)) return;
                    _eurpath = value;
                    OnPropertyChanged("EURPath");
                }
            }

            private List<HelpFile> _helpfiles;
            public List<HelpFile> HelpFiles
            {
                get { return _helpfiles; }
                set
                {
                    if (Equals(_helpfiles, value)) return;
                    _helpfiles = value;
                    OnPropertyChanged("HelpFiles");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public virtual void OnPropertyChanged(string propertyName)
            {
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Holds the whole HelpData object, so HelpFiles.HelpFiles in this class is the list of
        /// top-level topics.
        /// </summary>
        public HelpData HelpFiles
        {
            get { return helpdata; }
            set
            {
                if (Equals(helpdata, value)) return;
                helpdata = value;
                OnPropertyChanged("HelpFiles");
            }
        }

        public string VideoSource
        {
            get { return videosource; }
            set
            {
                if (string.Equals(videosource, value, StringComparison.Ordinal)) return;
                videosource = value;
                OnPropertyChanged("VideoSource");
            }
        }

        public bool Playing
        {
            get { return playing; }
            set
            {
                if (playing == value) return;
                playing = value;
                OnPropertyChanged("Playing");
            }
        }

        public bool ShowMedia
        {
            get { return showmedia; }
            set
            {
                if (showmedia == value) return;
                showmedia = value;
                OnPropertyChanged("ShowMedia");
            }
        }

        public string HelpText
        {
            get { return helptext; }
            set
            {
                if (string.Equals(helptext, value, StringComparison.Ordinal)) return;
                helptext = value;
                OnPropertyChanged("HelpText");
            }
        }

        /// <summary>
        /// The settings section and key under which the window placement string is stored and read
        /// back.
        /// </summary>
        private const string SECTION_NAME = "VideoViewer";
        private const string PLACEMENT = "Placement";

        private ISettings settings;

        /// <summary>
        /// SetTopics sets this while it changes IsSelected flags, so SelectionChanged calls made
        /// during that time return early. SetTopics then loads the media itself.
        /// </summary>
        private bool inselectionchange;

        /// <summary>
        /// Each tick copies the player position into the slider. Whether the timer is enabled also
        /// tells SliderPosition_ValueChanged if a value change came from a tick or from the user.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;
        private string videopath;
        private HelpData helpdata;
        private string videosource;
        private bool playing;
        private bool showmedia;
        private string helptext;




        public VideoViewer()
        {
            // Video filenames and the help JSON are both resolved against the directory of the
            // executing assembly.
            var exedir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            videopath = exedir;

            var helpfile = Path.Combine(exedir, "deltapdf_help.json");
            if (File.Exists(helpfile))
            {
                HelpFiles = JsonConvert.DeserializeObject<HelpData>(File.ReadAllText(helpfile));
            }
            else
            {
                // With no JSON file the tree is empty, and SetTopics will find no match.
                HelpFiles = new HelpData { HelpFiles = new List<HelpFile>() };
            }
            // Only top-level topics are marked, so IsSubRoot reports them as false even when they
            // have children.
            HelpFiles.HelpFiles.Apply(hf => hf.IsRoot = true);

            // Window_Loaded and Window_Closing both check settings for null before using it.
            settings = App.Container.GetExport<ISettings>().Value;
            
            InitializeComponent();

            timer = new System.Windows.Threading.DispatcherTimer();
            // At 250 ms the slider updates four times a second while the timer runs.
            timer.Interval = TimeSpan.FromMilliseconds(250);
            timer.Tick += timer_Tick;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (settings != null)
            {
                // An empty default is passed when no placement has been saved yet.
                Placement.SetPlacement(this, settings.GetString(SECTION_NAME, PLACEMENT, string.Empty, true));
            }

            // Opens on the path "DeltaPDF Help" > "Introduction" > "Overview". If a later name is
            // missing, the deepest name that matched is shown.
            SetTopics("DeltaPDF Help", "Introduction", "Overview");
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // The slider works in milliseconds, which matches the Maximum set in
            // MediaPlayer_MediaOpened.
            SliderPosition.Value = MediaPlayer.Position.TotalMilliseconds;
        }

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Play();
            Playing = true;
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Pause();
            Playing = false;
        }

        private void MediaPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            // Maximum is the media length in milliseconds, so a 90 second video gives 90000. The
            // timer starts only after this, so ticks never run before the length is known.
            SliderPosition.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds;
            SliderPosition.Value = MediaPlayer.Position.TotalMilliseconds;
            timer.Start();
        }

        private void SliderPosition_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Stopping the timer lets drag movements count as seeks in SliderPosition_ValueChanged
            // and keeps ticks from moving the thumb under the mouse. The player is paused only if
            // it was playing.
            timer.Stop();
            if (Playing) MediaPlayer.Pause();
        }

        private void SliderPosition_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Playback resumes only if Playing was true, so a paused video stays paused after a
            // seek.
            timer.Start();
            if (Playing) MediaPlayer.Play();
        }

        private void SliderPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While the timer is running, value changes come from ticks, and writing them back
            // would seek the player to its own position.
            if (!timer.IsEnabled)
            {
                MediaPlayer.Position = TimeSpan.FromMilliseconds(SliderPosition.Value);
            }
        }

        public void SetOffset(TimeSpan value)
        {
            MediaPlayer.Position = value;
        }



        /// <summary>
        /// Starting at the given item, steps to its parent (the item whose SubHelp contains it)
        /// until one has a Filename. A child with only an Offset thus plays its parent's video.
        /// Returns null for a null item, or when no item on the path has a Filename.
        /// </summary>
        private HelpFile FindVideo(HelpFile selitem)
        {
            var allitems = HelpFiles.HelpFiles.Flatten(m => m.SubHelp);
            var found = selitem;
            while ((found != null) && string.IsNullOrEmpty(found.Filename))
            {
                found = allitems.FirstOrDefault(x => x.SubHelp.Contains(found));
            }
            return found;
        }

        /// <summary>
        /// Does the same parent walk as FindVideo, but stops at the first item that has non-empty
        /// Text.
        /// </summary>
        private HelpFile FindText(HelpFile selitem)
        {
            var allitems = HelpFiles.HelpFiles.Flatten(m => m.SubHelp);
            var found = selitem;
            while ((found != null) && string.IsNullOrEmpty(found.Text))
            {
                found = allitems.FirstOrDefault(x => x.SubHelp.Contains(found));
            }
            return found;
        }

        public void SelectionChanged(HelpFile selitem)
        {
            // Ignores tree selection changes caused by SetTopics.
            if (inselectionchange) return;

            var videoItem = FindVideo(selitem);
            if (videoItem == null)
            {
                // With no video anywhere up the path, the player is hidden and the nearest text is
                // shown. If no item has text, HelpText keeps its previous value.
                ShowMedia = false;

                var hftxt = FindText(selitem);
                if (hftxt != null)
                {
                    HelpText = hftxt.Text;
                }

                // The click handlers do not read their arguments, so calling them with nulls is
                // enough to pause the player and clear Playing.
                Pause_Click(null, null);
                return;
            }

            string vidsrc = Path.Combine(videopath, videoItem.Filename);
            // The source is only replaced when the full path differs, so moving between chapters
            // of one video keeps the loaded media and just seeks.
            if (vidsrc != VideoSource)
            {
                if (!File.Exists(vidsrc))
                {
                    ShowMedia = false;
                    // VideoSource is left as it was, so the previous video stays loaded while
                    // hidden.
                    HelpText = "Video could not be found.";
                    Pause_Click(null, null);
                    return;
                }

                VideoSource = vidsrc;
            }

            // The offset comes from the selected item, not from the item that owns the video. For
            // example, a child with Offset 00:01:30 under a parent with a Filename seeks to 90000
            // ms. An item without an offset keeps the current position.
            if (selitem.Offset.HasValue)
            {
                SetOffset(selitem.Offset.Value);
            }
            Play_Click(null, null);
            ShowMedia = true;
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            SelectionChanged(e.NewValue as HelpFile);
        }

        /// <summary>
        /// Each name selects a child of the previous match, starting from the top-level list, and
        /// the walk stops at the first name that does not match. Inserting at index 0 leaves the
        /// deepest match first and its ancestors after it: ("A","B","C") with C missing gives [B,
        /// A].
        /// </summary>
        public void SetTopics(params string[] topics)
        {
            string vidsrc = string.Empty;
            var subitems = HelpFiles.HelpFiles;
            var selitems = new List<HelpFile>();
            foreach (var topic in topics)
            {
                var hf = subitems.FirstOrDefault(m => m.Name == topic);
                if (hf == null) break;
                selitems.Insert(0, hf);
                subitems = hf.SubHelp;
            }

            if (selitems.Count == 0)
            {
                ShowMedia = false;
                return;
            }

            inselectionchange = true;
            var allitems = HelpFiles.HelpFiles.Flatten(m => m.SubHelp);
            // Collapses everything, then expands only the ancestors (Skip(1)), so just the path to
            // the selection is open. The selected item itself stays collapsed.
            allitems.Apply(m => m.IsExpanded = false);
            var previtem = allitems.FirstOrDefault(m => m.IsSelected);
            if (previtem != null) previtem.IsSelected = false;

            selitems.Skip(1).Apply(m => m.IsExpanded = true);
            selitems.First().IsSelected = true;
            inselectionchange = false;

            // The video is searched only along the matched path, deepest first, while the text
            // still uses FindText's parent walk.
            vidsrc = selitems.Where(m => !string.IsNullOrEmpty(m.Filename)).Select(m => m.Filename).FirstOrDefault();
            if (string.IsNullOrEmpty(vidsrc))
            {
                ShowMedia = false;
                var hftxt = FindText(selitems.First());
                if (hftxt != null)
                {
                    HelpText = hftxt.Text;
                }
                Pause_Click(null, null);
                return;
            }

            // Unlike SelectionChanged, the source is set even when it equals the current one.
            vidsrc = Path.Combine(videopath, vidsrc);
            if (!File.Exists(vidsrc))
            {
                ShowMedia = false;
                HelpText = "Video could not be found.";
                Pause_Click(null, null);
                return;
            }

            VideoSource = vidsrc;
            // The offset is taken from the deepest match only.
            if (selitems.First().Offset.HasValue)
            {
                SetOffset(selitems.First().Offset.Value);
            }
            ShowMedia = true;
            Play_Click(null, null);
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The closed window's slider no longer follows playback.
            timer.Stop();
            if (settings != null)
            {
                // Saves the placement under the same section and key that Window_Loaded reads.
                settings.PutString(SECTION_NAME, PLACEMENT, Placement.GetPlacement(this), true);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the handler to a local means that an unsubscribe between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
