using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for GreenCross.xaml
    /// </summary>
    public partial class GreenCross : UserControl
    {
        /// <summary>
        /// Visual only; no code beyond loading its markup.
        /// </summary>
        public GreenCross()
        {
            InitializeComponent();
        }
    }
}
