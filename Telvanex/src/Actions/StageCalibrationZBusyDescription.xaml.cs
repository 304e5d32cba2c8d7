/*
 * Code-behind for a WPF user control whose layout is defined in its XAML; construction only loads
 * that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for StageCalibrationZBusyDescription.xaml
    /// </summary>
    public partial class StageCalibrationZBusyDescription : UserControl
    {
        public StageCalibrationZBusyDescription()
        {
            InitializeComponent();
        }
    }
}
