/*
 * WPF user control code-behind: the constructor loads the XAML layout, and the drop handler does
 * nothing with the dropped data.
 */
using Telvanex.Actions.Print3D;
using System.Windows.Controls;

namespace Telvanex.Actions.Print3D
{
    public partial class Printing3DCalibDescription : UserControl
    {
        public Printing3DCalibDescription()
        {
            InitializeComponent();
        }

        private void FileDropped(object sender, System.Windows.DragEventArgs e)
        {
        }
    }
}
