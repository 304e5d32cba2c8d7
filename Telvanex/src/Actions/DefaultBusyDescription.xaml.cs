using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    public partial class DefaultBusyDescription : UserControl
    {
        /// <summary>
        /// Busy view bound to the action's CurrentState, ProgressPercentage from 0 to 100 and DoShowInfinityProgress.
        /// </summary>
        public DefaultBusyDescription()
        {
            this.InitializeComponent();
        }
    }
}
