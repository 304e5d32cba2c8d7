using System.Windows.Controls;

namespace Telvanex.Actions.InitializeHardware
{
    public partial class ConfigureWorktableDescription : UserControl
    {      
        /// <summary>
        /// The plate choice of ConfigureWorktable, which sets it as its Description.
        /// </summary>
        public ConfigureWorktableDescription()
        {
            InitializeComponent();
        }
    }

}
