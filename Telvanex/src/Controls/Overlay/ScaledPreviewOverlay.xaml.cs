/*
 * Code-behind for the scaled preview overlay. It only loads its XAML.
 */
using Telvanex.Tools;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls.Overlay
{
    public partial class ScaledPreviewOverlay : UserControl
    {
        public ScaledPreviewOverlay()
        {
            InitializeComponent();
        }
    }
}
