using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Description for the line printing action.
    /// </summary>
    public partial class LinePrintingDescription : UserControl
    {
        public LinePrintingDescription()
        {
            // Loads the XAML layout defined for this control.
            InitializeComponent();
        }
    }
}
