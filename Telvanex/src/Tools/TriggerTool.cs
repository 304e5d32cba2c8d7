using System.Windows.Controls;

namespace Telvanex.Tools
{
    // abstract class for a button in the mediabar that has no on/off state, triggers an action instead and is meant to be instant
    internal abstract class TriggerTool : ToolBarTool
    {
        /// <summary>
        /// A trigger tool is never independent, so HideAllTools calls its Hide, which does nothing.
        /// </summary>
        protected TriggerTool(ToolPool toolManager, string name, string description, Canvas iconData): base(toolManager, name, description, iconData)
        { }

        #region Overrides of StackToolBase
        /// <summary>
        /// With no on/off state, Show always returns false and opens nothing.
        /// </summary>
        public override bool Show()
        {
            return false;
        }

        public override void Hide()
        {
        }
        #endregion
    }
}
