using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    public partial class DefaultBusyDescription : UserControl
    {
        /// <summary>
        /// Busy view bound to BusyMessage, BusyProgress from 0 to 1 and BusyIsIndeterminate.
        /// </summary>
        public DefaultBusyDescription()
        {
            this.InitializeComponent();
        }
    }
}
