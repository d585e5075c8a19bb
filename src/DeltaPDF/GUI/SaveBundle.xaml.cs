using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using MahApps.Metro.Controls;

namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// Writes Comparisons to the .dpdf bundle Filename, as the command line does, and closes when
    /// done. The window only tells that it is busy.
    /// </summary>
    public partial class SaveBundle : MetroWindow
    {
        public IProcessor Processor { get; set; }

        public ObservableCollection<ComparisonResults> Comparisons { get; set; }

        // A dependency property, so that the window's {Binding Filename} shows the name set after construction.
        public static readonly DependencyProperty FilenameProperty = DependencyProperty.Register(nameof(Filename), typeof(string), typeof(SaveBundle));

        public string Filename { get => (string)GetValue(FilenameProperty); set => SetValue(FilenameProperty, value); }

        public SaveBundle()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The save is queued behind the first render, so the window shows before it starts. It
        /// stays on this thread because the page thumbnails it reads are WPF images.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                if (Standalone.SaveResultsAsDPDF(Comparisons, Filename, Processor) != 0)
                {
                    MessageBox.Show(this, "Unable to save the results as a DPDF file.", "Save", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Close();
            }));
        }
    }
}
