using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    public partial class DefaultDescription : UserControl
    {
        /// <summary>
        /// Shows the bound Description text, wrapped and centred.
        /// </summary>
        public DefaultDescription()
        {
            this.InitializeComponent();
        }
    }
}
