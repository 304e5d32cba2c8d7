/*
 * Offers the temperature controller as a draggable tool. Each GetVisual call builds a new view
 * over the shared view model and oscilloscope model, plus a feed bound to that view. CleanupVisual
 * disposes the feed.
 */
using Telvanex.Base.Commands;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.ProjectViewer;

namespace Telvanex.Tools
{
    class TemperatureControllerUtensil : DraggableTool
    {
        /// <summary>
        /// Both stay null until the first GetVisual call.
        /// </summary>
        TemperatureControllerFeed? feed;
        TemperatureControllerTool? tool;
        TemperatureControllerToolVM toolVM;
        OscilloscopeModel model;

        public TemperatureControllerUtensil(ToolPool toolPool, TemperatureControllerToolVM temperatureControllerVM, OscilloscopeModel oscilloscopeModel, System.Windows.Controls.Canvas iconData) : base(toolPool, "Temperature control", "Temperature Controller Tool", iconData, createDefaultTrigger: true)
        {
            this.toolVM = temperatureControllerVM;
            this.model = oscilloscopeModel;
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
            // Only the most recent feed is held, so a second GetVisual before cleanup replaces the
            // reference.
            feed?.Dispose();
        }

        internal override DraggableContainer GetVisual()
        {
            this.tool = new TemperatureControllerTool(toolVM, model);

            feed = new TemperatureControllerFeed(tool, toolVM, model);
            return new DraggableContainer() { Content = tool };
        }
    }
}
