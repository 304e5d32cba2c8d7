using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.Devices
{
    /// <summary>
    /// One spectroscopy phase in the graphical summary: a framed label with the phase's name and,
    /// as tooltip, its settings.
    /// </summary>
    internal class IconSummary : Border
    {
        public IconSummary(BotSpecItems.BotSpec phase)
        {
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(3);
            Margin = new Thickness(2);
            Padding = new Thickness(4, 2, 4, 2);
            Child = new TextBlock { Text = phase.Name };
            ToolTip = string.Join("\n", System.Linq.Enumerable.Select(phase.Settings, s => s.Title + ": " + s.Value));
        }
    }
}
