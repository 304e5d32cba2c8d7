/*
 * WPF user control whose code-behind does nothing beyond loading its XAML-defined content through
 * InitializeComponent in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// Interaction logic for CalibrateCantileverDescription.xaml
    /// </summary>
    public partial class CalibrateCantileverDescription : UserControl
    {
        public CalibrateCantileverDescription()
        {
            InitializeComponent();
        }
    }
}
