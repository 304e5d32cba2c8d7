/*
 * Code-behind for a configuration view; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

namespace Telvanex.Export
{
    /// <summary>
    /// Interaction logic for PictureExportConfig.xaml
    /// </summary>
    public partial class PictureExportConfig : UserControl
    {
        public PictureExportConfig()
        {
            InitializeComponent();
        }
    }
}
