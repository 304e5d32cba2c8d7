/*
 * Base for overlays drawn on the video view. Show asks the subclass for a visual through GetVisual
 * and hands it to the VideoToolManager taken from the pool, along with the fixed ScalingMode. Hide
 * removes it with the same mode and clears the reference. IsActive therefore stays true from a
 * successful Show until the next Hide.
 */
using System.Windows;

namespace Telvanex.Tools
{
    public abstract class VideoTool : ITool
    {
        private readonly ToolPool toolPool;

        private UIElement visual;

        protected VideoTool(ToolPool toolPool, VideoToolMode mode, string name, bool isIndependent = false)
        {
            this.toolPool = toolPool;
            Name = name;
            ScalingMode = mode;
            IsIndependent = isIndependent;
        }

        public string Name { get; }

        protected VideoToolMode ScalingMode { get; }

        public virtual bool IsActive => visual != null;

        public virtual bool Show()
        {
            if(IsActive)
            {
                // we are already active
                return true;
            }

            // This needs a VideoToolManager registered in the pool, which its constructor does.
            // The lookup is by exact type.
            var vm = toolPool.GetViewManager<VideoToolManager>();

            if(vm == null)
            {
                // toolmanager not set
                return false;
            }

            // The visual is stored before the null check. When GetVisual returns null, IsActive
            // stays false and the next Show tries again.
            visual = GetVisual();

            if(visual == null)
            {
                // visual not set
                return false;
            }

            vm.Show(visual, ScalingMode);
            return true;
        }
        
        public virtual void Hide()
        {
            if(visual == null)
            {
                // visual has not been set
                return;
            }

            var vm = toolPool.GetViewManager<VideoToolManager>();

            if(vm == null)
            {
                // toolmanager not set
                return;
            }

            // ScalingMode is fixed at construction, so Hide removes from the same layer that Show
            // added to.
            vm.Hide(visual, ScalingMode);
            visual = null;
        }
        
        internal abstract UIElement GetVisual();

        public bool IsIndependent { get; private set; }
    }
}
