using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls.Overlay
{
    /// <summary>
    /// Stands in for a point grid too dense to draw: an area showing how many points it holds.
    /// </summary>
    public partial class PointPlaceholder : UserControl
    {
        public static readonly DependencyProperty PointCountProperty =
            DependencyProperty.Register(nameof(PointCount), typeof(int), typeof(PointPlaceholder));

        public PointPlaceholder()
        {
            InitializeComponent();
        }

        public int PointCount
        {
            get { return (int)GetValue(PointCountProperty); }
            set { SetValue(PointCountProperty, value); }
        }
    }
}
