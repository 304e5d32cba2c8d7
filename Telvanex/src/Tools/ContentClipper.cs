/*
 * Setting ClippedContent replaces the only child and centres it if it is a FrameworkElement, so
 * larger content overflows evenly on every side and ClipToBounds cuts it off.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools
{
    /// <summary>
    /// Fills the overlay and shows its content centred, cut off at the overlay's edges.
    /// </summary>
    public class ContentClipper : Grid
    {
        private UIElement clippedContent;

        public ContentClipper()
        {
            ClipToBounds = true;
            // With hit testing off, the clipper never takes the mouse from elements beneath it.
            IsHitTestVisible = false;
        }

        public UIElement ClippedContent
        {
            get => clippedContent;
            set
            {
                Children.Clear();
                clippedContent = value;
                if (value is FrameworkElement element)
                {
                    element.HorizontalAlignment = HorizontalAlignment.Center;
                    element.VerticalAlignment = VerticalAlignment.Center;
                }
                if (value != null)
                    Children.Add(value);
            }
        }
    }
}
