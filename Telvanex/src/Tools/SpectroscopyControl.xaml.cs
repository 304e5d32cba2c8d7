/*
 * Code-behind for the spectroscopy view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Telvanex.Tools
{
    public partial class SpectroscopyControl : UserControl
    {
        public SpectroscopyControl()
        {
            InitializeComponent();
        }
    }
}
