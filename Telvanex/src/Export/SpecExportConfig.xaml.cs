using System.Windows.Controls;

namespace Telvanex.Export
{
    /// <summary>
    /// Interaction logic for SpecExportConfig.xaml
    /// </summary>
    public partial class SpecExportConfig : UserControl
    {
        /// <summary>
        /// Export settings view; its controls are all defined in SpecExportConfig.xaml.
        /// </summary>
        public SpecExportConfig()
        {
            InitializeComponent();
        }
    }
}
