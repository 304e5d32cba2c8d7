/*
 * Code-behind for the ToolBar user control, which only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Telvanex.Tools
{
    public partial class ToolBar : UserControl
    {
        public ToolBar() => InitializeComponent();
    }
}
