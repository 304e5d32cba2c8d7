/*
 * Registers a draggable "Iontip Flow Monitoring" tool whose view model is built once, from the
 * environment, in the constructor. The view is created lazily on the first GetVisual call, right
 * after the view model loads its settings. Later calls reuse that same view and model and wrap it
 * in a new DraggableContainer each time, so settings load only once.
 */
using Telvanex.Controls;
using Telvanex.Settings;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools.IontipFlowMonitoring
{
    internal class IontipFlowMonitoringTool : DraggableTool
    {
        private IontipFlowMonitoringVM iontipFlowMonitoringVM;
        private IontipFlowMonitoringView iontipFlowMonitoringView;
        public IontipFlowMonitoringTool(Environment env, Canvas iconData)
            : base(env.ToolPool, "Iontip Flow Monitoring", "Iontip Flow Monitoring Tool", iconData, true)
        {
            iontipFlowMonitoringVM = new IontipFlowMonitoringVM(env);
        }

        internal override DraggableContainer GetVisual()
        {
            if (iontipFlowMonitoringView == null)
            {
                iontipFlowMonitoringVM.LoadSettings();
                iontipFlowMonitoringView = new IontipFlowMonitoringView(iontipFlowMonitoringVM);
            }

            return new DraggableContainer()
            {
                Content = iontipFlowMonitoringView
            };
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
        }
    }
}
