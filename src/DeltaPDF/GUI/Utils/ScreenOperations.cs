using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace PridaLor.DeltaPDF.GUI.Utils
{
    public static class ScreenOperations
    {
        /// <summary>
        /// Changes position of Window object to prevent Window appear on the left and top sides of the screen, and from starting off the right or bottom sides
        /// </summary>
        /// <param name="Window">Window layout object reference</param>
        /// <param name="WindowSizeX">Width of the window</param>
        /// <param name="WindowSizeY">Height of the window</param>
        /// <param name="AutoAdjustWindow">Whether the window position is adjusted when it is not fully on screen</param>
        /// <returns>Returns TRUE if OnScreen, FALSE otherwise</returns>
        public static bool IsWindowOnAnyScreen(Window Window, short WindowSizeX, short WindowSizeY, bool AutoAdjustWindow)
        {
            //Get the screen the Window is going to be opened on
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(Window).Handle);
            // The screen's working area is in physical pixels, the window's position and size in
            // device-independent units, so the area is scaled by the window's DPI first.
            DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(Window);
            Rect workingArea = new Rect(screen.WorkingArea.Left / dpi.DpiScaleX, screen.WorkingArea.Top / dpi.DpiScaleY, screen.WorkingArea.Width / dpi.DpiScaleX, screen.WorkingArea.Height / dpi.DpiScaleY);

            //Flags to store the results of the checks
            bool check_horizontal_left_screen_edge_ok = false;
            bool check_vertical_top_screen_edge_ok = false;
            bool check_vertical_bottom_screen_edge_ok = false;
            bool check_horizontal_right_screen_edge_ok = false;

            //Make checks and store the results
            if (Window.Left >= workingArea.Left)
                check_horizontal_left_screen_edge_ok = true;
            if (Window.Top >= workingArea.Top)
                check_vertical_top_screen_edge_ok = true;
            // Uses the passed WindowSizeX and WindowSizeY rather than the window's own size, so
            // callers must pass the size the window will have.
            if ((Window.Top + WindowSizeY) <= workingArea.Bottom)
                check_vertical_bottom_screen_edge_ok = true;
            if ((Window.Left + WindowSizeX) <= workingArea.Right)
                check_horizontal_right_screen_edge_ok = true;

            //Means it's all OK
            if (check_horizontal_left_screen_edge_ok & check_vertical_top_screen_edge_ok & check_vertical_bottom_screen_edge_ok & check_horizontal_right_screen_edge_ok)
                return true;
            else if (AutoAdjustWindow)
            {
                // Sets the edge flush with the working area; a Left of -50 in an area starting at
                // 0 becomes 0.
                if (!check_horizontal_left_screen_edge_ok)
                    Window.Left = Window.Left - (Window.Left - workingArea.Left);
                if (!check_vertical_top_screen_edge_ok)
                    Window.Top = Window.Top - (Window.Top - workingArea.Top);
                // The bottom and right moves stop at the top and left edges, so a window bigger
                // than the working area stays flush top-left. A height of 900 in an area 0 to 800
                // with Top 0 keeps Top 0.
                if (!check_vertical_bottom_screen_edge_ok)
                    Window.Top = System.Math.Max(workingArea.Top, Window.Top - ((Window.Top + WindowSizeY) - workingArea.Bottom));
                if (!check_horizontal_right_screen_edge_ok)
                    Window.Left = System.Math.Max(workingArea.Left, Window.Left - ((Window.Left + WindowSizeX) - workingArea.Right));
            }

            // Still false after adjusting, so the result describes the position before any move.
            return false; //Something was not good
        }
    }
}
