using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using Ookii.Dialogs.Wpf;
using PridaLor.DeltaPDF.GUI;

namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// The WPF application of DeltaPDF.exe. The hidden ImageViewer is the application's main window,
    /// so the program ends when it is closed with CanClose set: by MainWindow.Window_Closed, or in
    /// results mode (--results, the Free Viewer) when the results window closes.
    /// </summary>
    public partial class DeltaPDFApp : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // GlobalSettings is in the catalog as the one ISettings export.
            App.Container = new CompositionContainer(new AssemblyCatalog(typeof(DeltaPDFApp).Assembly));

            var viewer = App.Container.GetExport<Window>("ImageViewer").Value as ImageViewer;
            MainWindow = viewer;

            if (!e.Args.Contains("--results"))
            {
                App.Container.GetExport<Window>("MainWindow").Value.Show();
                return;
            }

            var openDlg = new VistaOpenFileDialog();
            openDlg.DefaultExt = ".dpdf";
            openDlg.Filter = "DeltaPDF Portable Results (*.dpdf)|*.dpdf|All Files (*.*)|*.*";

            // The results window opens as a dialog, so this returns once it has been closed.
            if (openDlg.ShowDialog().Value)
            {
                App.ReOpenNewBundleInResultWindow(openDlg.FileName);
            }

            viewer.CanClose = true;
            viewer.Close();
        }
    }
}
