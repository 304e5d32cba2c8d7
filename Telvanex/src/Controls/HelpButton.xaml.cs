using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for HelpButton.xaml
    /// </summary>
    public partial class HelpButton : UserControl
    {
        /// <summary>
        /// Visual only; no code beyond loading its markup.
        /// </summary>
        public HelpButton()
        {
            InitializeComponent();
        }
    }
}
