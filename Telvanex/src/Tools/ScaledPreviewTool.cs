using System.Windows;
using Telvanex.Controls.Overlay;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    /// <summary>
    /// Scaled video overlay showing content (crosses, grid previews) at stage positions. Content can
    /// be added before the overlay is shown; it is kept until removed.
    /// </summary>
    public class ScaledPreviewTool : VideoTool
    {
        private readonly ScaledOverlayVM overlayVM;

        public ScaledPreviewTool(ToolPool toolPool, DisplayManager displayManager, DeviceManager deviceManager, Worktable.Worktable worktable, InstrumentController.InstrumentController instrumentController)
            : base(toolPool, VideoToolMode.Scaled, "ScaledPreview")
        {
            overlayVM = new ScaledOverlayVM(displayManager, deviceManager, worktable, toolPool, instrumentController);
        }

        public ScaledContent AddContent(ContentScaler content, Pos2D startPos, Vector2D offset = default) => overlayVM.AddContent(content, startPos, offset);

        public void RemoveContent(ScaledContent content) => overlayVM.RemoveContent(content);

        internal override UIElement GetVisual() => new ScaledPreviewOverlay { DataContext = overlayVM };
    }
}
