/*
 * Code-behind for the pressure test description view; the constructor only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for PressureTestDescription.xaml
    /// </summary>
    public partial class PressureTestDescription : UserControl
    {
        public PressureTestDescription()
        {
            InitializeComponent();
        }
    }
}
