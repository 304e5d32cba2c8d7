using System.Windows.Controls;
using Telvanex.Controls;

namespace Telvanex.Tools
{
    /// <summary>
    /// Toolbar tool whose view is a movable container in the tool panel of the ToolBarManager.
    /// </summary>
    internal abstract class DraggableTool : ToggleTool
    {
        private DraggableContainer visual;

        protected DraggableTool(ToolPool toolPool, string name, string description, Canvas iconData, bool createDefaultTrigger, bool isIndependent = false)
            : base(toolPool, name, description, iconData, createDefaultTrigger, isIndependent)
        {
        }

        /// <summary>
        /// The tool is active while its container is shown; writing true shows it, false hides it.
        /// </summary>
        public override bool IsActive
        {
            get => visual != null;
            set
            {
                if (value) Show();
                else Hide();
            }
        }

        internal abstract DraggableContainer GetVisual();

        internal abstract void CleanupVisual(DraggableContainer visual);

        public override bool Show()
        {
            if (visual != null)
                return true;

            visual = GetVisual();
            ToolPool.GetViewManager<ToolBarManager>().Show(visual);
            NotifyPropertyChanged(nameof(IsActive));
            return true;
        }

        public override void Hide()
        {
            if (visual == null)
                return;

            ToolPool.GetViewManager<ToolBarManager>().Hide(visual);
            CleanupVisual(visual);
            visual = null;
            NotifyPropertyChanged(nameof(IsActive));
        }
    }
}
