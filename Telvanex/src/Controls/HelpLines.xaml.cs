using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for HelpLines.xaml
    /// </summary>
    public partial class HelpLines : UserControl
    {
        /// <summary>
        /// Visual only; no code beyond loading its markup.
        /// </summary>
        public HelpLines()
        {
            InitializeComponent();
        }
    }
}
