/*
 * Code-behind for the view that shows the text and link of a TextWithLinkAction; it only loads the
 * XAML.
 */
using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for TextWithLinkActionDescription.xaml
    /// </summary>
    public partial class TextWithLinkActionDescription : UserControl
    {
        public TextWithLinkActionDescription()
        {
            InitializeComponent();
        }
    }
}
