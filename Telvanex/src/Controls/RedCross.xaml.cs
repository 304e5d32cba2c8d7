/*
 * Code-behind for the RedCross user control, and its constructor only loads the XAML content.
 */
using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaktionslogik für RedCross.xaml
    /// </summary>
    public partial class RedCross : UserControl
    {
        public RedCross()
        {
            InitializeComponent();
        }
    }
}
