/*
 * Code-behind for a WPF user control; the constructor only loads the layout declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools 
{
    /// <summary>
    /// Interaction logic for PositionIndicator.xaml
    /// </summary>
    public partial class PositionIndicator : UserControl
    {
        public PositionIndicator()
        {
            this.InitializeComponent();
        }
    }
}
