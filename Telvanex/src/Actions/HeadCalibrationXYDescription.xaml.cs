/*
 * Code-behind for the head calibration XY view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    public partial class HeadCalibrationXYDescription : UserControl
    {
        public HeadCalibrationXYDescription()
        {
            this.InitializeComponent();
        }
    }
}
