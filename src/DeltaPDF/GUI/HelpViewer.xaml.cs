/*
 * When the window loads, opens the PDF file that sits beside the entry assembly, shows it fitted
 * to the page in the embedded PDFView4NET viewer, and paints the page borders and the viewer
 * background the same pale yellow.
 */
using O2S.Components.PDFView4NET;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;

using Point = System.Drawing.Point;

namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// Interaction logic for HelpViewer.xaml
    /// </summary>
    public partial class HelpViewer
    {
        public HelpViewer()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PDFDocument pdfDoc = new PDFDocument();
            pdfDoc.SerialNumber = "YOUR-PDFVIEW4NET-SERIAL-NUMBER";

            // The folder of the entry assembly is used instead of the working directory, so the
            // primer is found however the program is started.
            string appPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            pdfDoc.Load(Path.Combine(appPath, "DeltaPDF Primer.pdf"));

            PDFViewer.Document = pdfDoc;
            PDFViewer.ZoomMode = PDFZoomMode.FitPage;
            var backgroundColor = Color.FromArgb(255, 255, 229);
            PDFViewer.PageBorderColor = backgroundColor;
            PDFViewer.ActivePageBorderColor = backgroundColor;
            ((System.Windows.Forms.Control)PDFViewer).BackColor = backgroundColor;
        }
    }
}
