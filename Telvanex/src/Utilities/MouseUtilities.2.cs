/*
 * Reads the cursor's screen position through user32 GetCursorPos and maps it into a WPF visual's
 * own coordinates.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Telvanex.Utilities
{
    public class MouseUtilities
    {
        /// <summary>
        /// Sequential layout of two ints matches the Win32 POINT that GetCursorPos fills by
        /// reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public int X;
            public int Y;
        };

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(ref Win32Point pt);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(nint hwnd, ref Win32Point pt);

        /// <summary>
        /// Gets the MousePosition rel. to a UI Element
        /// </summary>
        public static Point GetMousePosition(Visual relativeTo)
        {
            var w32Mouse = new Win32Point();
            GetCursorPos(ref w32Mouse);

            // With no transform or DPI scaling, a cursor at screen (500,300) over a visual whose
            // origin is at (100,50) gives (400,250).
            return relativeTo.PointFromScreen(new Point(w32Mouse.X, w32Mouse.Y));
        }
    }
}
