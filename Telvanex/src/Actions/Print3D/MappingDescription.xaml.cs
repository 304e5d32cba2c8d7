/*
 * Code-behind for the control that MappingAction shows as its description before mapping starts;
 * it only loads its XAML.
 */
using System.Windows.Controls;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Interaktionslogik für MappingDescription.xaml
    /// </summary>
    public partial class MappingDescription : UserControl
    {
        public MappingDescription()
        {
            InitializeComponent();
        }
    }
}
