/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Telvanex.Controls.Dialogs
{
    public partial class ResultExportDialog : UserControl
    {
        public ResultExportDialog()
        {
            InitializeComponent();
        }
    }
}
