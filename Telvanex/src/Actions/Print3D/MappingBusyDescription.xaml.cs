/*
 * Code-behind for the control that MappingAction shows as its description while mapping runs; it
 * only loads its XAML.
 */
using System.Windows.Controls;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Interaktionslogik für MappingBusyDescription.xaml
    /// </summary>
    public partial class MappingBusyDescription : UserControl
    {
        public MappingBusyDescription()
        {
            InitializeComponent();
        }
    }
}
