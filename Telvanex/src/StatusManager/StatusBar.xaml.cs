using System.Windows.Controls;

namespace Telvanex.StatusManager
{
    /// <summary>
    /// The status bar of the main window; its DataContext is the StatusManagerVM.
    /// </summary>
    public partial class StatusBar : UserControl
    {
        public StatusBar()
        {
            InitializeComponent();
        }
    }
}
