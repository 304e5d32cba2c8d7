/*
 * WPF user control code-behind whose constructor only loads the layout defined in its XAML.
 */
using Telvanex.Actions.Print3D;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions.Print3D
{
    public partial class Printing3DCalibMeasureDescription : UserControl
    {

        public Printing3DCalibMeasureDescription()
        {
            InitializeComponent();
        }
    }
}
