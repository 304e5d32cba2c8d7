/*
 * Code-behind that only loads the control's XAML layout through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls.Dialogs
{
    public partial class RetractOrParkInProgressDialog : UserControl
    {
        public RetractOrParkInProgressDialog()
        {
            InitializeComponent();
        }

    }
}
