using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Compact tile of a stored cantilever info result.
    /// </summary>
    public partial class CantileverInfoItem : UserControl
    {
        public CantileverInfoItem()
        {
            InitializeComponent();
        }
    }
}
