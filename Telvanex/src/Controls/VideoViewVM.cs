using System;
using System.Windows.Media.Imaging;
using Telvanex.Devices;
using Telvanex.StatusManager;

namespace Telvanex.Controls
{
    /// <summary>
    /// Model of the live video view: the worktable and devices that dragging moves, the status
    /// manager that shows its errors, and the snapshot of the view.
    /// </summary>
    public class VideoViewVM
    {
        public VideoViewVM(Worktable.Worktable worktable, DeviceManager deviceManager, StatusManagerVM statusManager)
        {
            Worktable = worktable;
            DeviceManager = deviceManager;
            StatusManager = statusManager;
        }

        public Worktable.Worktable Worktable { get; }

        public DeviceManager DeviceManager { get; }

        public StatusManagerVM StatusManager { get; }

        /// <summary>
        /// Takes a picture of the video view as shown, overlays included; set by the view.
        /// </summary>
        public Func<BitmapSource> TakeImageVideoView { get; internal set; }
    }
}
