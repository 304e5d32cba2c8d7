/*
 * Code-behind for the offset calibration description view; the constructor only loads its XAML
 * content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for OffsetCalibrationDescription.xaml
    /// </summary>
    public partial class OffsetCalibrationDescription : UserControl
    {
        public OffsetCalibrationDescription()
        {
            InitializeComponent();
        }
    }
}
