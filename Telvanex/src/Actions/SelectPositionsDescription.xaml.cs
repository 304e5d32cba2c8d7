/*
 * Code-behind for a WPF user control whose layout is defined in its XAML; construction just loads
 * that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for SelectPositionsDescription.xaml
    /// </summary>
    public partial class SelectPositionsDescription : UserControl
    {
        public SelectPositionsDescription()
        {
            InitializeComponent();
        }
    }
}
