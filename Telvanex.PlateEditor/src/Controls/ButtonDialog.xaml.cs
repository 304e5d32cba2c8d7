/*
 * Code-behind that loads the button dialog view and binds it to its view model.
 */
using System.Windows.Controls;

namespace Telvanex.PlateEditor.Controls
{
    public partial class ButtonDialog : UserControl
    {
        public ButtonDialog(ButtonDialogVM vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
