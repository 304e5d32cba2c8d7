/*
 * Draws a horizontal scale along the top edge: a translucent band, a baseline, ticks, and length
 * labels at steps that are round metric lengths. The length of one pixel comes from a
 * DisplayManager taken from the DataContext. The control subscribes to it when the DataContext
 * changes and redraws when its ActualPixelWidth changes. GetStepInterval picks the step, and
 * DrawRulerLabels converts it back into pixels for drawing.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Telvanex.Shared.Units;

namespace Telvanex.Controls
{
    public class Ruler : FrameworkElement
    {
        /// <summary>
        /// The length of one screen pixel, cached from the DisplayManager so that only a real
        /// change of it triggers a redraw.
        /// </summary>
        private Length umPerPx;
        private readonly System.Windows.Media.Pen intervalLine;
        private readonly System.Windows.Media.Pen rulerHelpLine;
        private readonly Brush rulerBackgroundColor;
        private DisplayManager displayManager;

        public Ruler()
        {
            Height = 20;
            intervalLine = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, thickness: 2);
            rulerBackgroundColor = new SolidColorBrush(System.Windows.Media.Color.FromArgb(31, 255, 255, 255));
            rulerHelpLine = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, thickness: 1);
            // Aliased edges keep the one- and two-pixel lines sharp instead of smearing them
            // across neighbouring pixels.
            SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDisplayManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!displayManager.HasValues)
            {
                return;
            }

            if (!umPerPx.Equals(displayManager.ActualPixelWidth))
            {
                umPerPx = displayManager.ActualPixelWidth;
                // Dispatcher.Invoke runs the invalidation on the control's own thread and waits
                // for it, whatever thread raised PropertyChanged.
                this.Dispatcher.Invoke(InvalidateVisual);
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (displayManager == null || !displayManager.HasValues)
            {
                return;
            }
            // Asks for roughly one label every 120 pixels.
            var intervalMm = GetStepInterval(ActualWidth, umPerPx, 120);
            DrawRulerLabels(drawingContext, intervalMm, ActualWidth);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(availableSize.Width, Height);
        }

        /// <summary>
        /// Splits the width into whole partitions of at least intervalPx, converts one partition to
        /// micrometres and rounds it down to a single leading digit. Example: 600 px at 2 µm per
        /// pixel with intervalPx 120 gives 5 partitions, a step of 240 µm, and a result of 200 µm.
        /// Invalid input, or a width under intervalPx, returns Length.Zero, which DrawRulerLabels
        /// treats as nothing to draw.
        /// </summary>
        public static Length GetStepInterval(double availablePx, Length pixelSize, int intervalPx)
        {
            var floatingLength = pixelSize.ToMicrometer();
            if (availablePx <= 0 || double.IsNaN(availablePx) || double.IsInfinity(availablePx) ||
                floatingLength <= 0 || double.IsNaN(floatingLength) || double.IsInfinity(floatingLength) ||
                intervalPx <= 0)
            {
                return Length.Zero;
            }
            var partitions = (int)(availablePx / intervalPx);
            if (partitions == 0)
            {
                return Length.Zero;
            }

            var step = availablePx * floatingLength / partitions;
            var stepLog10 = Math.Floor(Math.Log10(step));

            var normalizer = Math.Pow(10, stepLog10);
            return Length.FromMicrometer(Math.Floor(step / normalizer) * normalizer);
        }

        private void DrawRulerLabels(DrawingContext drawingContext, in Length interval, double width)
        {
            if (interval.ToMicrometer() == 0)
            {
                return;
            }
            // Continuing the example, 200 µm over 2 µm per pixel puts a tick every 100 px, and a
            // 600 px ruler gets labels for i from 0 to 6.
            var intervalPx = interval.ToMicrometer() / umPerPx.ToMicrometer();
            drawingContext.DrawRectangle(rulerBackgroundColor, null, new Rect(new System.Windows.Point(), new System.Windows.Point(width, Height)));
            var fontSize = 10;
            var textY = Height / 2 - fontSize / 2;
            drawingContext.DrawLine(rulerHelpLine, new System.Windows.Point(0, 0), new System.Windows.Point(width, 0));
            for (var i = 0; i <= width / intervalPx; ++i)
            {
                if (i != 0)
                {
                    var x = intervalPx * i;
                    // Ticks run from y -3 to 3, so half of each one crosses the top edge of the
                    // element.
                    drawingContext.DrawLine(intervalLine, new System.Windows.Point(x, 3), new System.Windows.Point(x, -3));
                }

                var t = new FormattedText((interval * i).ToString(), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"),
                    fontSize, System.Windows.Media.Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                t.SetFontWeight(FontWeights.Regular);
                t.TextAlignment = TextAlignment.Center;
                var textX = i * intervalPx;
                if (i == 0)
                {
                    // The zero label is centred at x 20 rather than at 0, where centred text would
                    // extend left of the ruler.
                    textX = 20;
                }

                drawingContext.DrawText(t, new System.Windows.Point(textX, textY));
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing stops redraws driven by the old manager. When the new context is not a
            // DisplayManager, displayManager stays null and OnRender draws nothing.
            if (e.OldValue is DisplayManager oldDisplayManager)
            {
                oldDisplayManager.PropertyChanged -= OnDisplayManagerPropertyChanged;
                displayManager = null;
            }

            if (!(e.NewValue is DisplayManager newDisplayManager))
            {
                return;
            }

            umPerPx = newDisplayManager.ActualPixelWidth;
            InvalidateVisual();
            newDisplayManager.PropertyChanged += OnDisplayManagerPropertyChanged;
            displayManager = newDisplayManager;
        }
    }
}
