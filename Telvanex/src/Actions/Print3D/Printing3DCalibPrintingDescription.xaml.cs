/*
 * WPF user control code-behind whose constructor only calls InitializeComponent to build its
 * XAML-defined content.
 */
using Telvanex.Actions.Print3D;
using System.Windows.Controls;

namespace Telvanex.Actions.Print3D
{
    public partial class Printing3DCalibPrintingDescription : UserControl
    {
        public Printing3DCalibPrintingDescription()
        {
            InitializeComponent();
        }
    }
}
