// Stand-in for Ookii.Dialogs.Wpf (not served): the folder dialog, handed on to Windows Forms' own.
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        private readonly System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();

        public string SelectedPath { get { return dialog.SelectedPath; } set { dialog.SelectedPath = value; } }

        /// <summary>
        /// True when a folder was chosen with OK, false when cancelled.
        /// </summary>
        public bool? ShowDialog()
        {
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        }
    }
}
