using System.Windows.Controls;
using Telvanex.Tools;

namespace Telvanex.Controls
{
    /// <summary>
    /// Popup content of the worktable view for choosing a point of a plate pattern; DataContext is
    /// a PlatePointChooserVM.
    /// </summary>
    public partial class PlatePointChooser : UserControl
    {
        public PlatePointChooser(WorktableView owner)
        {
            InitializeComponent();
        }
    }
}
