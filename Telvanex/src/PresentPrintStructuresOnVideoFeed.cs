using Telvanex.Devices;
using Telvanex.Tools;

namespace Telvanex
{
    /// <summary>
    /// Made by Environment for the print-structure display on the video feed. No caller uses any
    /// member of it yet, so it holds nothing.
    /// </summary>
    public class PresentPrintStructuresOnVideoFeed
    {
        public PresentPrintStructuresOnVideoFeed(Worktable.Worktable worktable, ToolPool toolPool, DisplayManager displayManager)
        {
        }
    }
}
