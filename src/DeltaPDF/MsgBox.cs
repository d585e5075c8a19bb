/*
 * Shows a message with a fixed set of buttons through an Ookii task dialog and turns the clicked
 * button into a MsgBoxRet value that the caller acts on. Each helper checks for OS support, builds
 * a new dialog centered on its parent, and compares the returned button by reference with the
 * buttons it created. Any exception in that path is caught, and the same text is then shown in a
 * WPF MessageBox that returns Ok. No state is kept between calls.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Ookii.Dialogs.Wpf;

namespace PridaLor.DeltaPDF 
{
    public static class MsgBox
    {
        /// <summary>
        /// Values the callers branch on. Ok also covers closing a dialog without choosing an
        /// action, and every fallback path.
        /// </summary>
        public enum MsgBoxRet
        {
            Ok,
            OpenFolder,
            OpenPDF,
        }

        /// <summary>
        /// Shows only an OK button. Falls back to a plain MessageBox when task dialogs are
        /// unsupported or throw.
        /// </summary>
        public static MsgBoxRet Show(Window parent, string msg, string caption)
        {
            try {
                if (TaskDialog.OSSupportsTaskDialogs)
                {
                    // The using block disposes the dialog on every return, including the returns
                    // made from inside it.
                    using (TaskDialog dialog = new TaskDialog())
                    {
                        dialog.CenterParent = true;
                        dialog.WindowTitle = caption;
                        dialog.MainInstruction = msg;
                        dialog.Buttons.Add(new TaskDialogButton("OK"));
                        dialog.ShowDialog(parent);
                        return MsgBoxRet.Ok;
                    };
                }
            }
            catch (Exception) { }
            // Reached when task dialogs are unsupported or when anything in the try block threw.
            // The MessageBox result is discarded.
            MessageBox.Show(parent, msg, caption);
            return MsgBoxRet.Ok;
        }

        /// <summary>
        /// Returns OpenFolder only when that button is clicked. Closing the dialog any other way
        /// gives Ok.
        /// </summary>
        public static MsgBoxRet ShowWithOpenFolder(Window parent, string msg, string caption)
        {
            try {
                if (TaskDialog.OSSupportsTaskDialogs)
                {
                    using (TaskDialog dialog = new TaskDialog())
                    {
                        dialog.CenterParent = true;
                        dialog.WindowTitle = caption;
                        dialog.MainInstruction = msg;
                        // The button is kept in a local so its reference can be matched against
                        // what ShowDialog returns.
                        TaskDialogButton open = new TaskDialogButton("Open Folder");
                        dialog.Buttons.Add(open);
                        TaskDialogButton ok = new TaskDialogButton("OK");
                        // Default on OK means Enter dismisses the dialog instead of opening a
                        // folder.
                        ok.Default = true;
                        dialog.Buttons.Add(ok);
                        // Matching is by identity with the open instance, so any other result,
                        // such as the OK button, maps to Ok.
                        if (dialog.ShowDialog(parent) == open) 
                        {
                            return MsgBoxRet.OpenFolder;
                        }
                        else
                        {
                            return MsgBoxRet.Ok;
                        }
                    };
                }
            }
            catch (Exception) { }
            MessageBox.Show(parent, msg, caption);
            return MsgBoxRet.Ok;
        }

        /// <summary>
        /// Same as ShowWithOpenFolder, plus an Open PDF button. The fallback path can only return
        /// Ok.
        /// </summary>
        public static MsgBoxRet ShowWithOpenFolderAndOpenPDF(Window parent, string msg, string caption)
        {
            try {
                if (TaskDialog.OSSupportsTaskDialogs)
                {
                    using (TaskDialog dialog = new TaskDialog())
                    {
                        dialog.CenterParent = true;
                        dialog.WindowTitle = caption;
                        dialog.MainInstruction = msg;
                        // The buttons are created locally, as in ShowWithOpenFolder, so each one
                        // can be recognized by reference after the dialog closes.
                        TaskDialogButton open = new TaskDialogButton("Open Folder");
                        dialog.Buttons.Add(open);
                        TaskDialogButton openpdf = new TaskDialogButton("Open PDF");
                        dialog.Buttons.Add(openpdf);
                        TaskDialogButton ok = new TaskDialogButton("OK");
                        // With OK as the default, pressing Enter opens neither the folder nor the
                        // PDF.
                        ok.Default = true;
                        dialog.Buttons.Add(ok);
                        // The result is stored once so it can be tested against both action
                        // buttons. Open Folder is checked first, then Open PDF, and anything else
                        // falls through to Ok.
                        TaskDialogButton button = dialog.ShowDialog(parent);
                        if (button == open)
                        {
                            return MsgBoxRet.OpenFolder;
                        }
                        else if (button == openpdf)
                        {
                            return MsgBoxRet.OpenPDF;
                        }
                        else
                        {
                            return MsgBoxRet.Ok;
                        }
                    };
                }
            }
            catch (Exception) { }
            MessageBox.Show(parent, msg, caption);
            return MsgBoxRet.Ok;
        }

    }
}
