/*
 * Base for toolbar tools that switch between shown and hidden. It can create a default trigger
 * that flips the state on each invocation.
 */
using Telvanex.Base.Commands;
using System.Windows.Controls;

namespace Telvanex.Tools
{
    internal abstract class ToggleTool : ToolBarTool
    {
        public abstract bool IsActive { get; set; }

        protected ToggleTool(
            ToolPool toolManager,
            string name,
            string description,
            Canvas iconData,
            bool createDefaultTrigger,
            bool isIndependent = false) : base(
                toolManager, name, description, iconData, isIndependent)
        {
            // When createDefaultTrigger is false, Trigger is left as the base class sets it.
            if (createDefaultTrigger)
                this.Trigger = new DelegateCmdNoParam(Toggle);
        }
        protected void Toggle()
        {
            // Which action runs depends on IsActive as the derived class reports it.
            if (IsActive)
                Hide();
            else
                Show();
        }
    }
}
