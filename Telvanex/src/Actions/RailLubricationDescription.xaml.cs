/*
 * Code-behind for the rail lubrication description view; the constructor only loads its XAML
 * content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for RailLubricationDescription.xaml
    /// </summary>
    public partial class RailLubricationDescription : UserControl
    {
        public RailLubricationDescription()
        {
            InitializeComponent();
        }
    }
}
