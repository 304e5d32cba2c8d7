/*
 * Code-behind for the RedCross15x15 user control, and its constructor only loads the content
 * defined in XAML.
 */
using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaktionslogik für RedCross15x15.xaml
    /// </summary>
    public partial class RedCross15x15 : UserControl
    {
        public RedCross15x15()
        {
            InitializeComponent();
        }
    }
}
