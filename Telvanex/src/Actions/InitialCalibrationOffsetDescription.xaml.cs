/*
 * Code-behind for the view that PrepareUI creates as the action's description, bound to the action
 * as DataContext; it only loads its XAML.
 */
using Telvanex.Classes;
using Telvanex.PPI;
using Telvanex.Settings;
using Telvanex.Shared.Units;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for InitialCalibrationOffsetDescription.xaml
    /// </summary>
    public partial class InitialCalibrationOffsetDescription : UserControl
    {
        public InitialCalibrationOffsetDescription()
        {
            InitializeComponent();
        }
    }
}
