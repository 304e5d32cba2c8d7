using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    /// <summary>
    /// Crosshair through the centre of the video image that the mouse wheel turns, one degree per
    /// notch, to line it up with features in the image; the angle is shown in the corner.
    /// </summary>
    public class RotatingCrossTool : VideoTool
    {
        private double angle;

        public RotatingCrossTool(ToolPool toolPool, DisplayManager displayManager, bool isIndependent)
            : base(toolPool, VideoToolMode.Unscaled, "RotatingCross", isIndependent)
        {
        }

        internal override UIElement GetVisual()
        {
            var cross = new Grid();
            cross.Children.Add(new Rectangle { Height = 1, Fill = Brushes.Yellow, VerticalAlignment = VerticalAlignment.Center });
            cross.Children.Add(new Rectangle { Width = 1, Fill = Brushes.Yellow, HorizontalAlignment = HorizontalAlignment.Center });
            var rotation = new RotateTransform(angle);
            cross.RenderTransform = rotation;
            cross.RenderTransformOrigin = new Point(0.5, 0.5);
            var label = new TextBlock { Foreground = Brushes.Yellow, Margin = new Thickness(5), Text = $"{angle:F0}°" };

            // A transparent background takes the wheel over the whole image.
            var host = new Grid { Background = Brushes.Transparent, ClipToBounds = true };
            host.Children.Add(cross);
            host.Children.Add(label);
            host.MouseWheel += (s, e) =>
            {
                angle = (angle + e.Delta / 120.0) % 360;
                rotation.Angle = angle;
                label.Text = $"{angle:F0}°";
                e.Handled = true;
            };
            return host;
        }
    }
}
