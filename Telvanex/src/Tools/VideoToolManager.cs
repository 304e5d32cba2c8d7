/*
 * Owns the video view and places tool visuals on it. The constructor adds itself to the ToolPool,
 * which also puts the view among the pool's panels and lets VideoTool find this manager.
 * RegisterTools puts seven overlay tools into the pool but not into any toolbar list. BindTo
 * passes settings to the range lines tool and does nothing if RegisterTools has not run yet. Show
 * and Hide send a visual to the scaled or the unscaled layer of the view, according to its mode.
 */
using System.Windows;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Settings;
using Telvanex.Worktable;

namespace Telvanex.Tools
{
    public class VideoToolManager : IToolManager
    {
        private readonly VideoView videoControl;
        private readonly VideoFeed videoFeed;
        private readonly DisplayManager displayManager;
        private readonly InstrumentController.InstrumentController instrumentController;
        private readonly Worktable.Worktable worktable;
        private readonly DeviceManager deviceManager;
        private readonly ToolPool toolPool;

        public VideoToolManager(ToolPool toolPool,
                                VideoView videoControl,
                                VideoFeed videoFeed,
                                DisplayManager displayManager,
                                InstrumentController.InstrumentController instrumentController,
                                Worktable.Worktable worktable,
                                DeviceManager deviceManager)
        {
            this.toolPool = toolPool;
            this.videoControl = videoControl;
            this.videoFeed = videoFeed;
            this.displayManager = displayManager;
            this.instrumentController = instrumentController;
            this.worktable = worktable;
            this.deviceManager = deviceManager;
            // Tools created later call GetViewManager for this exact type, so registering here, in
            // the constructor, is what makes VideoTool.Show work.
            this.toolPool.AddViewManager(this);
        }

        public UIElement View => videoControl;

        public void RegisterTools()
        {

           // Each type can be registered only once, so calling this a second time on the same pool
           // throws on the first duplicate.
           toolPool.Register(new RangeLinesTool(toolPool, displayManager));
           toolPool.Register(new RedCrossTool(toolPool, displayManager, true));
           toolPool.Register(new RotatingCrossTool(toolPool, displayManager, true));
           toolPool.Register(new SelectorTool(toolPool, instrumentController, displayManager, videoFeed, true));
           toolPool.Register(new PreviewTool(toolPool, displayManager, deviceManager, worktable, instrumentController));
           toolPool.Register(new ScaledPreviewTool(toolPool, displayManager, deviceManager, worktable, instrumentController));
           toolPool.Register(new QuickAdjustTool(toolPool));
        }
        
        public void BindTo(SystemSettings settings)
        {
            // The lookup is keyed by typeof(RangeLinesTool), so only a tool registered under
            // exactly that runtime type matches.
            if(toolPool.TryGetTool(out RangeLinesTool rangeLinesTool))
            {
                rangeLinesTool.BindTo(settings);
            }
        }

        internal void Show(UIElement visual, VideoToolMode mode)
        {
            // A mode that is neither Scaled nor Unscaled matches no case, and the visual is never
            // added.
            switch(mode)
            {
                case VideoToolMode.Scaled:
                    videoControl.AddToVideoView(visual);
                    break;
                case VideoToolMode.Unscaled:
                    videoControl.AddToVideoViewUnscaled(visual);
                    break;
            }
        }

        internal void Hide(UIElement visual, VideoToolMode scale)
        {
            switch(scale)
            {
                case VideoToolMode.Scaled:
                    videoControl.RemoveFromVideoView(visual);
                    break;
                case VideoToolMode.Unscaled:
                    videoControl.RemoveFromVideoViewUnscaled(visual);
                    break;
            }
        }
    }
}
