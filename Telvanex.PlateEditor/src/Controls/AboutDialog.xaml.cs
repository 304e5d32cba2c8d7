/*
 * Code-behind that loads the about view and binds it to the given view model.
 */
using System.Windows.Controls;

namespace Telvanex.PlateEditor.Controls
{
    public partial class AboutDialog : UserControl
    {
        public AboutDialog(AboutDialogVM vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
