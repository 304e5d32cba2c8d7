using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;


namespace Telvanex.Controls
{
    /// <summary>
    /// The AnimatedMenuContentControl is a combination of a standard <see cref="ContentPresenter"/> with a custom
    /// paint area that is used to draw an animation. Once an animation has finished, the content presenter is brought
    /// up on top of the paint area again.
    /// </summary>
    [TemplatePart(Name = "PART_PaintArea", Type = typeof(Shape))]
    [TemplatePart(Name = "PART_MainContent", Type = typeof(ContentPresenter))]
    public class AnimatedMenuContentControl : ContentControl
    {
        private Shape paintArea;                // Reference to template part - paint area
        private ContentPresenter mainContent;   // Reference to template part - content presenter

        private bool hasContentChanged;         // True if we already have original context (!)
        private bool moveLeft;                  // True if we need to slide left, false for right

        /// <summary>
        /// Constructor
        /// </summary>
        static AnimatedMenuContentControl()
        {
            // The default style, with PART_PaintArea and PART_MainContent, is looked up under this
            // type's key.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AnimatedMenuContentControl), new FrameworkPropertyMetadata(typeof(AnimatedMenuContentControl)));
        }

        /// <summary>
        /// Called when template has been loaded/applied
        /// </summary>
        public override void OnApplyTemplate()
        {
            // A missing or wrongly typed part leaves its field null, which turns off the animation
            // instead of throwing.
            paintArea = Template.FindName("PART_PaintArea", this) as Shape;         // Find by binding name in template
            mainContent = Template.FindName("PART_MainContent", this) as ContentPresenter;   // Find by binding name in template
            base.OnApplyTemplate();
        }

        /// <summary>
        /// Should initiate an animation sequence if the content is changed twice in a row.
        /// </summary>
        /// <param name="oldContent"></param>
        /// <param name="newContent"></param>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            // The first content assignment only sets the flag, so animation starts with the second
            // change.
            if (hasContentChanged)  // Do animation only if we have an existing content and a new one to create the animation...
                if (paintArea != null && mainContent != null && (int)ActualWidth > 0 && (int)ActualHeight > 0)   // ...and afterwards exit if we do NOT have visual parts from the data template, or no size to take a snapshot of!
                {
                    // Create a visual brush from the old item content.
                    paintArea.Fill = CreateBrushFromVisual(mainContent);

                    // The snapshot is taken before base.OnContentChanged, so the paint area shows
                    // the outgoing content.
                    BeginAnimateContentReplacement();
                }

            base.OnContentChanged(oldContent, newContent);
            hasContentChanged = true;
            // This toggles on every change, including the first. The first animated change
            // therefore slides left, and later ones alternate.
            moveLeft = !moveLeft;
        }

        /// <summary>
        /// Begin animation
        /// </summary>
        private void BeginAnimateContentReplacement()
        {
            // Associate transform objects with the new and the old visuals.
            TranslateTransform translateMainContent = new TranslateTransform();
            TranslateTransform translatePaintArea = new TranslateTransform();
            // Fresh transforms each time replace the old ones, which drops any animation still
            // running.
            paintArea.RenderTransform = translatePaintArea;
            mainContent.RenderTransform = translateMainContent;

            // Show the stationary paintArea to cover up the main content.
            paintArea.Visibility = Visibility.Visible;

            // Both elements travel one full width together; at 300 wide, the content goes 300→0
            // while the snapshot goes 0→-300.
            if (moveLeft)
            {
                // Animate the decision visual from right to left over the old visual.
                translateMainContent.BeginAnimation(
                    TranslateTransform.XProperty,
                    CreateAnimation(ActualWidth, 0));

                // After the animation, we hide the paintArea to enable hit testing on the presenter again.
                translatePaintArea.BeginAnimation(
                    TranslateTransform.XProperty,
                    CreateAnimation(0, -ActualWidth, (s, e) => paintArea.Visibility = Visibility.Hidden));
            }
            else
            {
                // We need to scroll right
                translateMainContent.BeginAnimation(
                    TranslateTransform.XProperty,
                    CreateAnimation(-ActualWidth, 0));

                translatePaintArea.BeginAnimation(
                    TranslateTransform.XProperty,
                    CreateAnimation(0, ActualWidth, (s, e) => paintArea.Visibility = Visibility.Hidden));
            }
        }

        /// <summary>
        /// Creates and animation with the given parameters
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="whenDone"></param>
        /// <returns></returns>
        private AnimationTimeline CreateAnimation(double from, double to, EventHandler whenDone = null)
        {
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            // 0.4 s with quadratic ease-in-out; both elements use the same timing, so they stay
            // adjacent.
            var result = new DoubleAnimation(from, to, new Duration(TimeSpan.FromSeconds(0.4))) { EasingFunction = ease };

            if (whenDone != null)   // Attach event handler if we have one
                result.Completed += whenDone;

            // Completed is attached before Freeze because a frozen timeline can no longer be
            // changed.
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Helper method for building the brush from an existing visual (Basically it is just a screen shot).
        /// </summary>
        /// <param name="visual"></param>
        /// <returns></returns>
        private Brush CreateBrushFromVisual(Visual visual)
        {
            if (visual == null)
                throw new ArgumentNullException("visual");

            // The bitmap is the control's size truncated to whole pixels at 96 DPI; for example,
            // 300.7 becomes 300.
            var target = new RenderTargetBitmap(
                (int)ActualWidth,
                (int)ActualHeight,
                96,
                96,
                PixelFormats.Pbgra32);

            target.Render(visual);

            var brush = new ImageBrush(target);
            brush.Freeze();
            return brush;
        }
    }
}
