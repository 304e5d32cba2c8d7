/*
 * Reads the cursor's screen position through user32 and converts it into the coordinate space of a
 * WPF visual.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Telvanex.Utilities
{
  public class MouseUtilities
  {
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(ref Win32Point pt);

    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(System.IntPtr hwnd, ref Win32Point pt);

    [StructLayout(LayoutKind.Sequential)]
    private struct Win32Point
    {
      public int X;
      public int Y;
    }

    /// <summary>
    /// GetCursorPos fills in screen pixels, and PointFromScreen maps them into the visual's space.
    /// PointFromScreen throws if the visual is not attached to a presentation source.
    /// </summary>
    public static Point GetMousePosition(Visual relativeTo)
    {
      Win32Point mouse;
      mouse = new Win32Point();
      GetCursorPos(ref mouse);

      return relativeTo.PointFromScreen(new Point(mouse.X, mouse.Y));
    }
  }
}
