/*
 * WPF user control with no logic of its own; its constructor only builds the XAML-defined content
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// Interaction logic for ConfigureCantileverDescription.xaml
    /// </summary>
    public partial class ConfigureCantileverDescription : UserControl
    {
        public ConfigureCantileverDescription()
        {
            InitializeComponent();
        }
    }
}
