using System.Windows.Controls;

namespace Telvanex.Actions.InitializeHardware
{
    public partial class ConfigureWorktableDescription : UserControl
    {      
        /// <summary>
        /// An empty view that ConfigureWorktable sets as its Description.
        /// </summary>
        public ConfigureWorktableDescription()
        {
            InitializeComponent();
        }
    }

}
