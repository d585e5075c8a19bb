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

            //Flags to store the results of the checks
            bool check_horizontal_left_screen_edge_ok = false;
            bool check_vertical_top_screen_edge_ok = false;
            bool check_vertical_bottom_screen_edge_ok = false;
            bool check_horizontal_right_screen_edge_ok = false;

            //Make checks and store the results
            if (Window.Left >= screen.WorkingArea.Left)
                check_horizontal_left_screen_edge_ok = true;
            if (Window.Top >= screen.WorkingArea.Top)
                check_vertical_top_screen_edge_ok = true;
            // Uses the passed WindowSizeX and WindowSizeY rather than the window's own size, so
            // callers must pass the size the window will have.
            if ((Window.Top + WindowSizeY) <= screen.WorkingArea.Bottom)
                check_vertical_bottom_screen_edge_ok = true;
            if ((Window.Left + WindowSizeX) <= screen.WorkingArea.Right)
                check_horizontal_right_screen_edge_ok = true;

            //Means it's all OK
            if (check_horizontal_left_screen_edge_ok & check_vertical_top_screen_edge_ok & check_vertical_bottom_screen_edge_ok & check_horizontal_right_screen_edge_ok)
                return true;
            else if (AutoAdjustWindow)
            {
                // Sets the edge flush with the working area; a Left of -50 in an area starting at
                // 0 becomes 0.
                if (!check_horizontal_left_screen_edge_ok)
                    Window.Left = Window.Left - (Window.Left - screen.WorkingArea.Left);
                if (!check_vertical_top_screen_edge_ok)
                    Window.Top = Window.Top - (Window.Top - screen.WorkingArea.Top);
                // The bottom and right moves run after the top and left ones, so a window bigger
                // than the working area ends flush bottom-right and overflows the top or left
                // again. A height of 900 in an area 0 to 800 with Top 0 ends at Top -100.
                if (!check_vertical_bottom_screen_edge_ok)
                    Window.Top = Window.Top - ((Window.Top + WindowSizeY) - screen.WorkingArea.Bottom);
                if (!check_horizontal_right_screen_edge_ok)
                    Window.Left = Window.Left - ((Window.Left + WindowSizeX) - screen.WorkingArea.Right);
            }

            // Still false after adjusting, so the result describes the position before any move.
            return false; //Something was not good
        }
    }
}
