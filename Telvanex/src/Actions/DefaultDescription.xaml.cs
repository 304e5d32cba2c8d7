using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    public partial class DefaultDescription : UserControl
    {
        /// <summary>
        /// Shows the action's CurrentState text, wrapped and centred.
        /// </summary>
        public DefaultDescription()
        {
            this.InitializeComponent();
        }
    }
}
