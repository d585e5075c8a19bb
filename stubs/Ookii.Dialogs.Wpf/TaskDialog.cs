// Stand-in for Ookii.Dialogs.Wpf (not served): a task dialog shown as a small WPF window.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Ookii.Dialogs.Wpf
{
    public class TaskDialogButton
    {
        public TaskDialogButton(string text)
        {
            Text = text;
        }

        public string Text { get; }

        /// <summary>
        /// Enter clicks this button.
        /// </summary>
        public bool Default { get; set; }
    }

    /// <summary>
    /// Shows the main instruction above a row of the added buttons and returns the button
    /// clicked, or null when the window is closed without one.
    /// </summary>
    public class TaskDialog : IDisposable
    {
        /// <summary>
        /// The stand-in draws its own window, so it is always available.
        /// </summary>
        public static bool OSSupportsTaskDialogs
        {
            get { return true; }
        }

        public bool CenterParent { get; set; }

        public string WindowTitle { get; set; }

        public string MainInstruction { get; set; }

        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();

        public TaskDialogButton ShowDialog(Window owner)
        {
            TaskDialogButton result = null;
            var window = new Window
            {
                Title = WindowTitle ?? "",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                MinWidth = 300,
                MaxWidth = 600,
            };
            if (owner != null)
            {
                window.Owner = owner;
            }
            window.WindowStartupLocation = CenterParent && owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = MainInstruction ?? "", TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 16) });
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var item in Buttons)
            {
                var taskButton = item;
                var button = new Button { Content = taskButton.Text, IsDefault = taskButton.Default, MinWidth = 75, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
                button.Click += (sender, e) =>
                {
                    result = taskButton;
                    window.Close();
                };
                row.Children.Add(button);
            }
            panel.Children.Add(row);
            window.Content = panel;
            window.ShowDialog();
            return result;
        }

        public void Dispose()
        {
        }
    }
}
