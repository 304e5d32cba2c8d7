using System.Windows;
using Telvanex.Controls.Overlay;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    /// <summary>
    /// Unscaled video overlay showing the worktable's preview points and lines.
    /// </summary>
    public class PreviewTool : VideoTool
    {
        private readonly UnscaledOverlayVM overlayVM;

        public PreviewTool(ToolPool toolPool, DisplayManager displayManager, DeviceManager deviceManager, Worktable.Worktable worktable, InstrumentController.InstrumentController instrumentController)
            : base(toolPool, VideoToolMode.Unscaled, "Preview")
        {
            overlayVM = new UnscaledOverlayVM(displayManager, deviceManager, worktable, toolPool, instrumentController);
        }

        internal override UIElement GetVisual() => new UnscaledPreviewOverlay { DataContext = overlayVM };
    }
}
