// Stand-in for Ookii.Dialogs.Wpf (not served): the open-file dialog, handed on to WPF's own.
namespace Ookii.Dialogs.Wpf
{
    public class VistaOpenFileDialog
    {
        private readonly Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

        public string DefaultExt { get { return dialog.DefaultExt; } set { dialog.DefaultExt = value; } }

        public string Filter { get { return dialog.Filter; } set { dialog.Filter = value; } }

        public bool Multiselect { get { return dialog.Multiselect; } set { dialog.Multiselect = value; } }

        public string InitialDirectory { get { return dialog.InitialDirectory; } set { dialog.InitialDirectory = value; } }

        public string FileName { get { return dialog.FileName; } set { dialog.FileName = value; } }

        public bool? ShowDialog()
        {
            return dialog.ShowDialog();
        }
    }
}
