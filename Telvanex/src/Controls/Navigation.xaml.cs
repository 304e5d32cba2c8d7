using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for Navigation.xaml
    /// </summary>
    public partial class Navigation : UserControl
    {
        /// <summary>
        /// Visual only; no code beyond loading its markup.
        /// </summary>
        public Navigation()
        {
            InitializeComponent();
        }
    }
}
