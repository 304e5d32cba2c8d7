using System.Windows.Controls;
using Telvanex.Controls;

namespace Telvanex.Tools
{
    /// <summary>
    /// Draggable tool that hosts the potentiostat view. Each call to GetVisual builds a new view
    /// together with its own feed, which CleanupVisual stops.
    /// </summary>
    internal class PotentiostatUtensil : DraggableTool
    {
        private readonly PotentiostatToolVM toolVM;
        private readonly OscilloscopeModel model;
        private PotentiostatFeed feed;

        public PotentiostatUtensil(ToolPool toolPool, PotentiostatToolVM potentiostatVM, OscilloscopeModel oscilloscopeModel, Canvas iconData)
            : base(toolPool, "Potentiostat", "Potentiostat Tool", iconData, createDefaultTrigger: true)
        {
            toolVM = potentiostatVM;
            model = oscilloscopeModel;
        }

        internal override DraggableContainer GetVisual()
        {
            var tool = new PotentiostatTool(toolVM, model);
            feed = new PotentiostatFeed(toolVM, tool, model);
            return new DraggableContainer { Content = tool };
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
            feed?.Dispose();
        }
    }
}
