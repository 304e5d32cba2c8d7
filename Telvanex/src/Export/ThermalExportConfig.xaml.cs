using System.Windows.Controls;

namespace Telvanex.Export
{
    /// <summary>
    /// Interaction logic for ThermalExportConfig.xaml
    /// </summary>
    public partial class ThermalExportConfig : UserControl
    {
        /// <summary>
        /// The view expects a ThermalExportInfo as its DataContext, which GetUserControl sets.
        /// </summary>
        public ThermalExportConfig()
        {
            InitializeComponent();
        }
    }
}
