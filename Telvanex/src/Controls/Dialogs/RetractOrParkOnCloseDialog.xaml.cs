/*
 * Code-behind that loads the control's XAML and disables a toggle button once it is checked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telvanex.Controls.Dialogs
{
    public partial class RetractOrParkOnCloseDialog : UserControl
    {
        public RetractOrParkOnCloseDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expects a ToggleButton sender; once disabled, it cannot be clicked again.
        /// </summary>
        private void toggleButton_Checked(object sender, RoutedEventArgs e)
        {
            (sender as ToggleButton).IsEnabled = false;
        }
    }
}
