/*
 * Code-behind of a user control whose constructor only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Interaction logic for CalibrationOverlay.xaml
    /// </summary>
    public partial class CalibrationOverlay : UserControl
    {
        public CalibrationOverlay()
        {
            InitializeComponent();
        }
    }
}
