/*
 * Code-behind for the unscaled preview overlay. It only loads its XAML.
 */
using System.Windows.Controls;

namespace Telvanex.Controls.Overlay
{
    public partial class UnscaledPreviewOverlay : UserControl
    {
        public UnscaledPreviewOverlay()
        {
            InitializeComponent();
        }
    }
}
