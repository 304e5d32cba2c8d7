/*
 * Code-behind for the busy view that ConfigureWorktable shows when built with loadDefault set. It
 * sets up its XAML and sends combo box wheel events to UiBehaviors.ScrollComboBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvanex.Base.Resources;

namespace Telvanex.Actions.InitializeHardware
{
    /// <summary>
    /// Interaction logic for ConfigureWorktableBusyDefault.xaml
    /// </summary>
    public partial class ConfigureWorktableBusyDefault : UserControl
    {
        public ConfigureWorktableBusyDefault()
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
