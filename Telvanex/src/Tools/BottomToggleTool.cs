using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Telvanex.Tools
{
    /// <summary>
    /// Toolbar tool with a panel in the bottom bar. Opening one hides the other open bottom tools,
    /// except those declared compatible with it.
    /// </summary>
    internal abstract class BottomToggleTool : ToggleTool
    {
        private readonly ToolBarVM toolBar;
        private readonly List<BottomToggleTool> compatibleTools = new List<BottomToggleTool>();
        // A compatible tool stays open beside this one if either of the two allows several open tools.
        private readonly bool allowsMultipleOpenTools;

        protected BottomToggleTool(ToolPool toolPool, ToolBarVM toolBar, string name, string description, Canvas iconData, bool allowsMultipleOpenTools = false, bool isIndependent = false)
            : base(toolPool, name, description, iconData, true, isIndependent)
        {
            this.toolBar = toolBar;
            this.allowsMultipleOpenTools = allowsMultipleOpenTools;
        }

        public void AddCompatibleTool(BottomToggleTool other)
        {
            compatibleTools.Add(other);
        }

        protected void HideOtherActiveBottomTools()
        {
            foreach (var tool in toolBar.AvailableBottomTools.OfType<BottomToggleTool>().ToList())
            {
                if (tool == this || !tool.IsActive)
                    continue;
                if (compatibleTools.Contains(tool) && (allowsMultipleOpenTools || tool.allowsMultipleOpenTools))
                    continue;
                tool.Hide();
            }
        }
    }
}
