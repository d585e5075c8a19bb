/*
 * Saves and restores a WPF window's position, size and show state as a string of ten
 * comma-separated integers, using the Win32 GetWindowPlacement and SetWindowPlacement calls on the
 * window's handle. GetPlacement reads the structure and formats it; SetPlacement parses such a
 * string back into the structure and applies it. The structs copy the Win32 layouts so they can be
 * passed to those calls directly.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PridaLor.DeltaPDF
{
    public static class Placement
    {
        #region Public Methods

        public static string GetPlacement(this Window window)
        {
            WindowInteropHelper helper = new WindowInteropHelper(window);
            WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
            GetWindowPlacement(helper.Handle, out placement);

            // Order in the string is flags, showCmd, minimized X and Y, maximized X and Y, then
            // the normal rectangle's left, top, right and bottom; length is left out because
            // SetPlacement sets it again.
            return string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                placement.flags,
                placement.showCmd,
                placement.minPosition.X,
                placement.minPosition.Y,
                placement.maxPosition.X,
                placement.maxPosition.Y,
                placement.normalPosition.Left,
                placement.normalPosition.Top,
                placement.normalPosition.Right,
                placement.normalPosition.Bottom);
        }

        public static void SetPlacement(this Window window, string placement)
        {
            // A null or empty string leaves the window where it is.
            if (string.IsNullOrEmpty(placement))
                return;

            WindowInteropHelper helper = new WindowInteropHelper(window);
            // A non-numeric part makes Convert.ToInt32 throw, and fewer than ten parts fails on
            // indexing. For example, "0,1,-1,-1,-1,-1,100,100,900,700" gives showCmd 1 and a
            // normal rectangle from (100,100) to (900,700).
            int[] placementArray = placement.Split(',').Select(s => Convert.ToInt32(s)).ToArray();
            WINDOWPLACEMENT placementObj = new WINDOWPLACEMENT
            {
                flags = placementArray[0],
                showCmd = placementArray[1],
                minPosition =
                {
                    X = placementArray[2],
                    Y = placementArray[3]
                },
                maxPosition =
                {
                    X = placementArray[4],
                    Y = placementArray[5]
                },
                normalPosition =
                {
                    Left = placementArray[6],
                    Top = placementArray[7],
                    Right = placementArray[8],
                    Bottom = placementArray[9]
                }
            };
            // The Win32 call needs length set to the structure's size in bytes before it is passed
            // in.
            placementObj.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));

            SetWindowPlacement(helper.Handle, ref placementObj);
        }

        #endregion Public Methods

        #region Private Methods

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        #endregion Private Methods

        #region Types

        [Serializable]
        public struct RECT
        {
            #region Public Fields

            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            #endregion Public Fields

            #region Public Constructors

            public RECT(int left, int top, int right, int bottom)
            {
                this.Left = left;
                this.Top = top;
                this.Right = right;
                this.Bottom = bottom;
            }

            #endregion Public Constructors
        }

        [Serializable]
        public struct POINT
        {
            #region Public Fields

            public int X;
            public int Y;

            #endregion Public Fields

            #region Public Constructors

            public POINT(int x, int y)
            {
                this.X = x;
                this.Y = y;
            }

            #endregion Public Constructors
        }

        /// <summary>
        /// win32 WINDOWPLACEMENT structure
        /// </summary>
        [Serializable]
        public struct WINDOWPLACEMENT
        {
            #region Public Fields

            /// <summary>
            /// Fields must keep this order and these types, since the marshalled layout has to
            /// match the Win32 structure.
            /// </summary>
            public int length;
            public int flags;
            public int showCmd;
            public POINT minPosition;
            public POINT maxPosition;
            public RECT normalPosition;

            #endregion Public Fields
        }

        #endregion Types
    }
}
