/*
 * Shows a banner box in the adorner layer at the lower right corner of an element. The box is the
 * adorner's only visual child: it is measured against the element's size, then placed at its own
 * desired size.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Telvanex.Base.Controls
{
    /// <summary>
    /// Shows a banner box in the bottom right corner of the adorned element.
    /// </summary>
    public class BannerBoxAdorner : Adorner
    {
        private readonly BannerBox bannerBox;

        public BannerBoxAdorner(UIElement adornedElement, BannerBox bannerBox) : base(adornedElement)
        {
            this.bannerBox = bannerBox;
            AddVisualChild(bannerBox);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => bannerBox;

        protected override Size MeasureOverride(Size constraint)
        {
            bannerBox.Measure(AdornedElement.RenderSize);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = bannerBox.DesiredSize;
            // The top left corner is the full size minus the box's size, e.g. 800x600 with a
            // 300x100 box places it at (500, 500).
            bannerBox.Arrange(new Rect(new Point(finalSize.Width - size.Width, finalSize.Height - size.Height), size));
            return finalSize;
        }
    }
}
