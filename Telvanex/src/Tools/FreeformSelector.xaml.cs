/*
 * Turns a freehand ink stroke into a grid of evenly spaced points inside the drawn shape, reports
 * them to a FreeFormSelectorVM and previews them. When a stroke is collected, the stroke and the
 * pixel size at that moment are stored. UpdatePoints then rebuilds everything from that stored
 * stroke. It runs when the stroke is collected, when the spacing value changes in the view model,
 * or when UpdatePixelSize supplies a new pixel size. The flow is: clip the stroke and build a
 * closed polygon, lay out a rectangular grid over its bounds, and keep the grid points inside the
 * polygon. The result is sent to the view model and then drawn as dots or, when too dense, as a
 * filled area with a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using Telvanex.Base;
using Telvanex.Controls.Overlay;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    public partial class FreeFormSelector : UserControl
    {
        /// <summary>
        /// Upper bound on the estimated number of grid points; above it no grid is computed and
        /// only the estimate is reported, with tooManyPoints set.
        /// </summary>
        public const double MaxPointCount = 100000;
        /// <summary>
        /// The last collected stroke, kept so the grid can be recomputed when the spacing or pixel
        /// size changes; it is removed from the ink canvas on every update.
        /// </summary>
        private Stroke shownStroke;
        /// <summary>
        /// Grid spacing in the same units as the pixel sizes, copied from the view model's
        /// DesiredPoints; zero disables the grid.
        /// </summary>
        private double freeformDistance;
        /// <summary>
        /// Count last reported to the view model, reused by the text label in DisplayHitPoints.
        /// </summary>
        private int actualPointsCount;
        private FreeFormSelectorVM currentDataContext;
        private double currentPixelHeight;
        private double currentPixelWidth;
        /// <summary>
        /// Pixel size at the moment the stroke was drawn; ScalePoint compares it with the current
        /// pixel size to rescale the stroke.
        /// </summary>
        private double strokePixelHeight;
        private double strokePixelWidth;

        public FreeFormSelector(double pixelHeight, double pixelWidth)
        {
            InitializeComponent();
            currentPixelHeight = pixelHeight;
            currentPixelWidth = pixelWidth;
        }

        /// <summary>
        /// Runs UpdatePoints through the application dispatcher, because it rebuilds the canvases'
        /// children, which must happen on the UI thread.
        /// </summary>
        internal void UpdatePixelSize(double pixelHeight, double pixelWidth)
        {
            currentPixelHeight = pixelHeight;
            currentPixelWidth = pixelWidth;
            Application.Current.Dispatcher.Invoke(UpdatePoints);
        }

        private void SurfaceInkCanvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
            // Snapshot of the pixel size for this stroke, so that ScalePoint starts with a scale
            // factor of 1.
            shownStroke = e.Stroke;
            strokePixelHeight = currentPixelHeight;
            strokePixelWidth = currentPixelWidth;
            UpdatePoints();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one and gives
        /// the new one a back-reference to this control. The spacing is copied without redrawing.
        /// </summary>
        private void Grid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var newVM = e.NewValue as FreeFormSelectorVM;
            if (currentDataContext != null)
            {
                currentDataContext.PropertyChanged -= OnDataContextPropertyChanged;
            }
            if (newVM != null)
            {
                currentDataContext = newVM;
                currentDataContext.PropertyChanged += OnDataContextPropertyChanged;
                currentDataContext.SetControl(this);
                freeformDistance = currentDataContext.DesiredPoints;
            }
        }

        /// <summary>
        /// Only DesiredPoints changes trigger a recompute, and an unchanged value is ignored,
        /// because the view model's setter notifies even when the value stays the same.
        /// </summary>
        private void OnDataContextPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FreeFormSelectorVM.DesiredPoints))
            {
                if (freeformDistance == currentDataContext.DesiredPoints)
                {
                    return;
                }
                freeformDistance = currentDataContext.DesiredPoints;
                UpdatePoints();
            }
        }

        /// <summary>
        /// Clears the ink stroke and the old preview first, so any early return below leaves an
        /// empty display.
        /// </summary>
        private void UpdatePoints()
        {
            // Clear previous content
            canvas.Strokes.Clear();
            pointCanvas.Children.Clear();
            if (shownStroke == null)
            {
                return;
            }
            // A zero spacing would make the pixel step zero and the grid divisions infinite.
            if (freeformDistance == 0)
            {
                return;
            }

            // Caclulate...
            var geometry = ClipAndGetArea(shownStroke);
            if (geometry == null)
            {
                return;
            }
            var geometryArea = geometry.GetArea();
            if (geometryArea == 0)
            {
                return;
            }
            // The bounds are in canvas pixels; shapes narrower or shorter than 5 px produce no
            // points.
            var geometryBounds = geometry.GetRenderBounds(new Pen());
            if (geometryBounds.Width < 5 || geometryBounds.Height < 5)
            {
                return;
            }

            // Spacing in pixels per axis. Example: a spacing of 2 with a pixel width of 0.5 gives
            // a 4 px step; bounds 40 px wide give maxWidth 10, so 11 columns.
            var freeFormDistancePxX = freeformDistance / currentPixelWidth;
            var freeFormDistancePxY = freeformDistance / currentPixelHeight;
            var maxWidth = geometryBounds.Width / freeFormDistancePxX;
            var maxHeight = geometryBounds.Height / freeFormDistancePxY;
            // The first grid point sits half a step inside the top-left corner of the bounds, so
            // points are centered in their grid cells.
            var geometrySideHalfX = freeFormDistancePxX / 2;
            var geometrySideHalfY = freeFormDistancePxY / 2;
            var offsetX = geometryBounds.Left + geometrySideHalfX;
            var offsetY = geometryBounds.Top + geometrySideHalfY;

            // Area divided by cell area, for example 1600 px² over 4×4 px cells gives 100; this is
            // checked before the grid walk so huge grids are never enumerated.
            var estimatedPointCount = CalcEstimatedPointCount(geometryArea, freeFormDistancePxX, freeFormDistancePxY);
            if (estimatedPointCount > MaxPointCount)
            {
                actualPointsCount = estimatedPointCount;
                // The too-many case reports the estimate with a default rect and an empty list, so
                // the view model never receives positions for it.
                currentDataContext?.OnPointsAdded(estimatedPointCount, freeformDistance, geometryArea, default, new List<Point>(), tooManyPoints: true);
                return;
            }

            // Number of cells in the full rectangular grid, including a partial last row and
            // column.
            var maxPoints = CalcMaxPoints(maxWidth, maxHeight);
            var hitPoints = CalcHitPoints(maxPoints, geometry, freeFormDistancePxX, freeFormDistancePxY, offsetX, offsetY, maxWidth);
            actualPointsCount = hitPoints.Count;
            var renderRect = GetRenderRect(hitPoints, geometrySideHalfX, geometrySideHalfY);
            currentDataContext?.OnPointsAdded(actualPointsCount, freeformDistance, geometryArea, renderRect, hitPoints, tooManyPoints: false);

            // Display
            DisplayHitPoints(hitPoints, geometry, geometryBounds, freeFormDistancePxX, freeFormDistancePxY);
        }

        /// <summary>
        /// Truncates toward zero, so a shape smaller than one cell estimates 0.
        /// </summary>
        private int CalcEstimatedPointCount(double areaInPixel, double freeFormDistancePxX, double freeFormDistancePxY)
        {
            return (int)(areaInPixel / (freeFormDistancePxX * freeFormDistancePxY));
        }

        private int CalcMaxPoints(double width, double height) 
        {
            // Floor plus one matches the column and row indices 0..floor(max) that CalcHitPoints
            // visits. The product is capped at int.MaxValue before the cast to int.
            return (int)Math.Min((Math.Floor(width) + 1) * (Math.Floor(height) + 1), int.MaxValue);
        }

        /// <summary>
        /// Walks the grid row by row for maxPoints steps and keeps each point the filled polygon
        /// contains. A row wraps when countX exceeds maxWidth, so each row has floor(maxWidth)+1
        /// columns; with maxWidth 10.5, countX runs 0..10 and then resets.
        /// </summary>
        private List<Point> CalcHitPoints(int maxPoints, StreamGeometry geometry, double distanceX, double distanceY, double offsetX, double offsetY, double maxWidth)
        {
            int countX = 0;
            int countY = 0;
            var hitPoints = new List<Point>();
            for (int i = 0; i < maxPoints; i++)
            {
                var current = new Point(offsetX + distanceX * countX, offsetY + distanceY * countY);
                if (geometry.FillContains(current))
                {
                    hitPoints.Add(current);
                }
                countX++;
                if (countX > maxWidth)
                {
                    countX = 0;
                    countY++;
                }
            }
            if (hitPoints.Count == 0) // It is in the shape somewhere because we only get here after that and GeometryHitTest does not find a point
            {
                hitPoints.Add(new Point(offsetX, offsetY));
            }
            return hitPoints;
        }

        /// <summary>
        /// Bounding box of the hit points, grown by half a step on every side so it covers whole
        /// cells; the list is never empty because CalcHitPoints adds a fallback point.
        /// </summary>
        private Rect GetRenderRect(List<Point> hitPoints, double sideHalfX, double sideHalfY)
        {
            var minX = hitPoints.Min(h => h.X);
            var maxX = hitPoints.Max(h => h.X);
            var minY = hitPoints.Min(h => h.Y);
            var maxY = hitPoints.Max(h => h.Y);
            return new Rect(
                new Point(minX - sideHalfX, minY - sideHalfY),
                new Point(maxX + sideHalfX, maxY + sideHalfY));
        }

        /// <summary>
        /// Clips the stroke to the canvas and joins all clipped pieces, in order, into one closed,
        /// filled figure. It returns null when nothing remains after clipping.
        /// </summary>
        private StreamGeometry ClipAndGetArea(Stroke shownStroke)
        {
            var strokes = shownStroke.GetClipResult(new Rect(canvas.RenderSize));
            if (strokes.Count == 0 || strokes[0].StylusPoints.Count == 0)
            {
                return null;
            }
            var streamGeometry = new StreamGeometry();
            using (var streamGeometryContext = streamGeometry.Open())
            {
                // The figure starts at the first point of the first piece, so start is 1 for that
                // piece and 0 for every later one to avoid adding that point twice.
                streamGeometryContext.BeginFigure(ScalePoint(strokes[0].StylusPoints[0].ToPoint()), true, true);
                var start = 1;
                for (int i = 0; i < strokes.Count; i++)
                {
                    var shownPoints = strokes[i].StylusPoints;
                    for (int j = start; j < shownPoints.Count; j++)
                    {
                        streamGeometryContext.LineTo(ScalePoint(shownPoints[j].ToPoint()), true, true);
                    }
                    start = 0;
                }
            }
            return streamGeometry;
        }

        /// <summary>
        /// Scales a point about the canvas center by the ratio of the pixel size at drawing time to
        /// the current pixel size. Example: drawn at 1.0 per pixel and now at 0.5, the factor is 2,
        /// so a point 10 px right of center moves to 20 px.
        /// </summary>
        private Point ScalePoint(Point point)
        {
            // This is only necessary if the resolution differs from the actual area (X and Y).
            // This means that usually the width and height are showing the same values.
            // Only in edge cases the X area showing and Y Area showing differ. Then we need to account for these differences;
            // 1. Just shift the point...
            var point2 = new Point(point.X, point.Y);
            // ... 2. Scale the point relative in relation to the control
            var scaleWidth = strokePixelWidth / currentPixelWidth;
            var scaleHeight = strokePixelHeight / currentPixelHeight;
            var centerX = canvas.ActualWidth / 2;
            var centerY = canvas.ActualHeight / 2;
            point2.X -= centerX;
            point2.Y -= centerY;
            point2.X *= scaleWidth;
            point2.Y *= scaleHeight;
            point2.X += centerX;
            point2.Y += centerY;
            return point2;
        }

        /// <summary>
        /// Chooses between one dot per point and a filled shape with a count label, depending on
        /// whether the spacing is smaller than the preview dot's default radius. renderRect here
        /// receives the geometry bounds, not the rect reported to the view model.
        /// </summary>
        private void DisplayHitPoints(List<Point> hitPoints, StreamGeometry drawnGeometry, Rect renderRect, double freeFormDistancePxX, double freeFormDistancePxY)
        {
            // Uses the application-wide brush resource, so a missing key fails at this cast.
            var fillBrush = (Brush)Application.Current.Resources["ExaSelectedItem"];
            double dotRadius = (double)PreviewDot.RadiusProperty.DefaultMetadata.DefaultValue;
            var pointDistanceX = freeFormDistancePxX;
            var pointDistanceY = freeFormDistancePxY;
            // Below the dot radius, neighbouring dots would overlap, so the shape itself is filled
            // at 0.8 opacity instead.
            if (pointDistanceX < dotRadius || pointDistanceY < dotRadius)
            {
                var freeFormArea = new Path()
                {
                    Data = drawnGeometry,
                    Fill = fillBrush,
                    Opacity = 0.8
                };
                pointCanvas.Children.Add(freeFormArea);

                var numberDisplay = new TextBlock()
                {
                    Text = $"({actualPointsCount} points)",
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromArgb(155, 255, 255,  255))
                };
                // Measuring gives the label a DesiredSize, which is needed to center it in the
                // bounds before layout runs.
                numberDisplay.Measure(renderRect.Size);

                numberDisplay.SetValue(Canvas.LeftProperty, renderRect.Left + renderRect.Width / 2 - numberDisplay.DesiredSize.Width / 2);
                numberDisplay.SetValue(Canvas.TopProperty, renderRect.Top + renderRect.Height / 2 - numberDisplay.DesiredSize.Height / 2);
                pointCanvas.Children.Add(numberDisplay);
            }
            else
            {
                foreach (var item in hitPoints)
                {
                    // Only points strictly inside the canvas get a dot, although every point was
                    // reported to the view model.
                    if (item.X > 0 && item.X < canvas.ActualWidth && item.Y > 0 && item.Y < canvas.ActualHeight)
                    {
                        var hitPointPreview = new PreviewDot()
                        {
                            Fill = fillBrush,
                            Center = item
                        };
                        pointCanvas.Children.Add(hitPointPreview);
                    }
                }
            }
        }
    }
}
