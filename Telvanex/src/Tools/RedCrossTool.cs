using System.Windows;
using Telvanex.Controls;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    /// <summary>
    /// Red cross marker in the centre of the video image.
    /// </summary>
    public class RedCrossTool : VideoTool
    {
        public RedCrossTool(ToolPool toolPool, DisplayManager displayManager, bool isIndependent)
            : base(toolPool, VideoToolMode.Unscaled, "RedCross", isIndependent)
        {
        }

        internal override UIElement GetVisual() => new RedCross { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }
}
