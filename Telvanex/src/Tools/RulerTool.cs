/*
 * Show creates a Ruler bound to the display manager and places it on the unscaled video layer
 * through the video tool manager, and Hide removes it. The IsActive setter calls one of the two,
 * and both return early when the ruler is already in the wanted state.
 */
using System.Windows;
using System.Windows.Controls;
using Telvanex.Controls;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    /// <summary>
    /// Toggles a length scale (Controls.Ruler) along the top edge of the video image.
    /// </summary>
    internal class RulerTool : ToggleTool
    {
        private readonly DisplayManager displayManager;
        /// <summary>
        /// Non-null exactly while the ruler is shown; IsActive reads its state from this.
        /// </summary>
        private Ruler visual;

        public RulerTool(ToolPool toolPool, DisplayManager displayManager, Canvas iconData)
            : base(toolPool, "Ruler", "Ruler", iconData, true)
        {
            this.displayManager = displayManager;
        }

        public override bool IsActive
        {
            get => visual != null;
            set
            {
                if (value) Show();
                else Hide();
            }
        }

        public override bool Show()
        {
            // A second Show keeps the existing ruler rather than adding another.
            if (visual != null)
                return true;
            visual = new Ruler { DataContext = displayManager, VerticalAlignment = VerticalAlignment.Top };
            ToolPool.GetViewManager<VideoToolManager>().Show(visual, VideoToolMode.Unscaled);
            NotifyPropertyChanged(nameof(IsActive));
            return true;
        }

        public override void Hide()
        {
            if (visual == null)
                return;
            ToolPool.GetViewManager<VideoToolManager>().Hide(visual, VideoToolMode.Unscaled);
            // Cleared so IsActive turns false and the next Show builds a fresh ruler.
            visual = null;
            NotifyPropertyChanged(nameof(IsActive));
        }
    }
}
