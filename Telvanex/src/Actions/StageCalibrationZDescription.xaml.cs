/*
 * Code-behind for the Z stage calibration view; it only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Telvanex.Devices;
using Telvanex.Shared.Classes;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for StageCalibrationZDescription.xaml
    /// </summary>
    public partial class StageCalibrationZDescription : UserControl
     {
        public StageCalibrationZDescription()
        {
            InitializeComponent();
        }
     }
}
