/*
 * Code-behind for a parameters dialog control; it only loads its XAML markup.
 */
using Telvanex.Controls.Dialogs;
using System.Windows.Controls;

namespace Telvanex.Actions.Print3D
{
    public partial class PreviewParametersDialog : UserControl
    {
        public PreviewParametersDialog()
        {
            InitializeComponent();
        }
    }
}
