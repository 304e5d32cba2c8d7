/*
 * Opens an oscilloscope panel that builds a new Oscillator and feed each time it is shown and
 * disposes the feed when the panel is cleaned up. One OscilloscopeModel lives for the whole life
 * of the tool.
 */
using System.Windows;
using System.Windows.Controls;

using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.ProjectViewer;

namespace Telvanex.Tools
{
    internal class OscillatorTool : DraggableTool
    {
        private readonly DeviceManager deviceManager;
        private OscillatorFeed osciFeed;
        private OscilloscopeModel oscilloscopeModel;
        public OscillatorTool(ToolPool toolPool, DeviceManager deviceManager, Canvas iconData) : base(toolPool, "Osci", "Oscilloscope", iconData, true)
        {
            this.deviceManager = deviceManager;
            // Created once, so curves registered by an earlier feed stay in the model when the
            // panel is reopened.
            oscilloscopeModel = new OscilloscopeModel(1000d / 48);
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
            osciFeed?.Dispose();
        }

        internal override DraggableContainer GetVisual()
        {
            var oscillator = new Oscillator(oscilloscopeModel)
            {
                Width = 470, Height = 200
            };
            osciFeed = new OscillatorFeed(deviceManager, oscillator, oscilloscopeModel);
            return new DraggableContainer { Content = oscillator };
        }
    }
}
