/*
 * Code-behind for a WPF user control that sets up its XAML and passes mouse-wheel events from its
 * combo boxes to the shared UiBehaviors.ScrollComboBox helper.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Telvanex.Base.Resources;

namespace Telvanex.Actions.InitializeHardware
{
    public partial class ConfigureProbePlateDescription : UserControl
    {
        public ConfigureProbePlateDescription()
        {
            InitializeComponent();
        }

        private void ComboBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ComboBox cb)
            {
                UiBehaviors.ScrollComboBox(cb, e);
            }
        }
    }
}
