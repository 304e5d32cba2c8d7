/*
 * Code-behind for the monitoring view: it makes the view model it receives the DataContext, so the
 * XAML bindings read from it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools.IontipFlowMonitoring
{
    public partial class IontipFlowMonitoringView : UserControl
    {
        private IontipFlowMonitoringVM iontipFlowMonitoringVM;

        public IontipFlowMonitoringView(IontipFlowMonitoringVM _iontipFlowMonitoringVM)
        {
            InitializeComponent();
            iontipFlowMonitoringVM = _iontipFlowMonitoringVM;
            DataContext = iontipFlowMonitoringVM;
        }
    }
}
