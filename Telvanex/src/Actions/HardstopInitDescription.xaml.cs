/*
 * Code-behind for the hardstop initialisation view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    public partial class HardstopInitDescription : UserControl
    {
        public HardstopInitDescription()
        {
            this.InitializeComponent();
        }
    }
}
