using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// A blue icon of the spotting grid for the spotting action box
    /// </summary>
    public partial class SpottingGridIcon
    {
        public SpottingGridIcon()
        {
            InitializeComponent();
        }
    }
}
