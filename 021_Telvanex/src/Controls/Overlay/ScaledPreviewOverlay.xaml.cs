using Telvanex.Assets;
using Telvanex.Tools;
using Telvanex.Worktable.ElementProperties;
using Telvanex.Worktable.Elements;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls.Overlay
{
    public partial class ScaledPreviewOverlay : UserControl
    {
        /// <summary>
        /// Only loads the XAML markup; there is no other logic here.
        /// </summary>
        public ScaledPreviewOverlay()
        {
            InitializeComponent();
        }
    }
}
