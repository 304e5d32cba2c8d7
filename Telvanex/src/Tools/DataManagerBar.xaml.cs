using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools
{
    /// <summary>
    /// Bottom bar listing the stored results; collapsed until expanded.
    /// </summary>
    public partial class DataManagerBar : UserControl
    {
        public DataManagerBar()
        {
            InitializeComponent();
        }

        public bool IsExpanded => bar.Visibility == Visibility.Visible;

        public void SetIsExpanded(bool isExpanded)
        {
            bar.Visibility = isExpanded ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
