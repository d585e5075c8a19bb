using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;

namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// Lists the comparisons and their pages. Outside ResultsMode it runs the comparison of ToDo
    /// in DeltaPDFCmd when it opens, and the tool's events fill the pages as they come. Pages are
    /// viewed in the application's ImageViewer.
    /// </summary>
    [Export(typeof(IResultsWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class ResultsWindow : MetroWindow, IResultsWindow, INotifyPropertyChanged
    {
        #region Fields

        private bool _resultsMode;
        private ObservableCollection<ComparisonResults> _comparisons;
        private CommandLineHelper helper;
        private PageResults current;

        #endregion

        #region Properties

        public IProcessor ToDo { get; set; }

        /// <summary>
        /// Set to true while a run goes on (a bundle loaded into this window), the run is stopped.
        /// </summary>
        public bool ResultsMode
        {
            get => _resultsMode;
            set
            {
                if (_resultsMode == value)
                {
                    return;
                }

                _resultsMode = value;
                if (value && helper != null)
                {
                    helper.KillProcess();
                }
                OnPropertyChanged(nameof(CanRepair));
                OnPropertyChanged(nameof(ResultsMode));
            }
        }

        public ObservableCollection<ComparisonResults> Comparisons
        {
            get => _comparisons;
            set
            {
                if (Equals(_comparisons, value))
                {
                    return;
                }

                _comparisons = value;
                OnPropertyChanged(nameof(Comparisons));
            }
        }

        public bool IsRunning => helper != null;

        /// <summary>
        /// Pages can be re-paired only where they can be reprocessed: outside ResultsMode, with no
        /// run going on.
        /// </summary>
        public bool CanRepair => !ResultsMode && !IsRunning;

        #endregion

        public ResultsWindow()
        {
            InitializeComponent();
        }

        #region IResultsWindow

        public void Next()
        {
            ViewNeighbour(1);
        }

        public void Prev()
        {
            ViewNeighbour(-1);
        }

        #endregion

        #region Comparing

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            if (ResultsMode)
            {
                return;
            }

            // A fresh run has no bundle open, so saving from the viewer builds a new one.
            FileUtils.ZipFile = null;
            Comparisons = ToDo.PreProcess();
            await Run(null);
        }

        /// <summary>
        /// Runs DeltaPDFCmd off the UI thread; its events fill Comparisons. An error it reports is
        /// shown once it has finished, unless the window has been closed meanwhile.
        /// </summary>
        private async Task Run(Dictionary<int, List<Tuple<int, string, string>>> reProcessIndices)
        {
            var options = new CommandLineOptions
            {
                IsFileComparison = ToDo is Processors.FileProcessor,
                FirstPath = ToDo.First,
                SecondPath = ToDo.Second,
                Invert = ToDo.Invert,
                ShowHighlights = ToDo.DoHighlight
            };
            var running = new CommandLineHelper(Comparisons);
            SetHelper(running);
            var error = await Task.Run(() => running.GetComparisonResults(options, reProcessIndices));
            SetHelper(null);

            if (error != null && IsVisible)
            {
                var errorview = new ErrorView { Owner = this, Error = error };
                errorview.Title = error.Description;
                errorview.ShowDialog();
            }
        }

        private void SetHelper(CommandLineHelper value)
        {
            helper = value;
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(CanRepair));
            CommandManager.InvalidateRequerySuggested();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (helper != null)
            {
                helper.KillProcess();
            }
        }

        /// <summary>
        /// Sends the pages flagged ShouldReprocess, by comparison index, with the image files they
        /// now hold.
        /// </summary>
        private async void ReprocessCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var indices = new Dictionary<int, List<Tuple<int, string, string>>>();
            for (var i = 0; i < Comparisons.Count; i++)
            {
                var pages = Comparisons[i].Pages;
                if (pages == null)
                {
                    continue;
                }

                var flagged = pages.Where(p => p.ShouldReprocess).Select(p => Tuple.Create(pages.IndexOf(p), p.OriginalImageFilename, p.ModifiedImageFilename)).ToList();
                if (flagged.Count > 0)
                {
                    indices[i] = flagged;
                }
            }
            await Run(indices);
        }

        private void ReprocessCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanRepair && AllPages().Any(p => p.ShouldReprocess);
        }

        #endregion

        #region Re-pairing

        private void OriginalUp_Click(object sender, RoutedEventArgs e)
        {
            var page = PageOf(sender);
            page.SwapOriginal(Neighbour(page, -1));
        }

        private void OriginalDown_Click(object sender, RoutedEventArgs e)
        {
            var page = PageOf(sender);
            page.SwapOriginal(Neighbour(page, 1));
        }

        private void ModifiedUp_Click(object sender, RoutedEventArgs e)
        {
            var page = PageOf(sender);
            page.SwapModified(Neighbour(page, -1));
        }

        private void ModifiedDown_Click(object sender, RoutedEventArgs e)
        {
            var page = PageOf(sender);
            page.SwapModified(Neighbour(page, 1));
        }

        private static PageResults PageOf(object sender)
        {
            return (PageResults)((FrameworkElement)sender).DataContext;
        }

        /// <summary>
        /// The page above (-1) or below (1) in the same comparison; the buttons are enabled only
        /// where there is one.
        /// </summary>
        private static PageResults Neighbour(PageResults page, int step)
        {
            var pages = page.Results.Pages;
            return pages[pages.IndexOf(page) + step];
        }

        #endregion

        #region Viewing

        private void View_Click(object sender, RoutedEventArgs e)
        {
            View(PageOf(sender));
        }

        private void ViewNeighbour(int step)
        {
            var viewable = AllPages().Where(p => p.CanViewResults == Visibility.Visible).ToList();
            var index = viewable.IndexOf(current) + step;
            if (index >= 0 && index < viewable.Count)
            {
                View(viewable[index]);
            }
        }

        private void View(PageResults page)
        {
            current = page;
            var viewer = Application.Current.MainWindow as ImageViewer;
            viewer.Comparisons = Comparisons;
            viewer.Processor = ToDo == null ? null : new IProcessorSerializablePartForDPDFManifest
            {
                First = ToDo.First,
                Second = ToDo.Second,
                Invert = ToDo.Invert,
                DoHighlight = ToDo.DoHighlight,
                ShortName = ToDo.ShortName
            };
            viewer.LoadFile(page.ComparisonImageFilenames, page.Width, page.Height, page.Name, ToDo != null && ToDo.Invert, page.OriginalImageFilename, page.ModifiedImageFilename);
            viewer.Show();
            viewer.Activate();
        }

        private IEnumerable<PageResults> AllPages()
        {
            return Comparisons == null ? Enumerable.Empty<PageResults>() : Comparisons.Where(c => c.Pages != null).SelectMany(c => c.Pages);
        }

        #endregion

        #region Saving and closing

        /// <summary>
        /// A bundle already open is saved from the viewer, so only fresh results are saved here.
        /// </summary>
        private void SaveCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !ResultsMode && !IsRunning && Comparisons != null;
        }

        private void SaveCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = ".dpdf",
                Filter = "DeltaPDF Portable Results (*.dpdf)|*.dpdf",
                AddExtension = true
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var win = new SaveBundle
            {
                Owner = this,
                Processor = ToDo,
                Comparisons = Comparisons,
                Filename = dialog.FileName
            };
            win.ShowDialog();
        }

        private void CloseCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
