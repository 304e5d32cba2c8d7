/*
 * Draws a pattern whose shape holds a nested grid of points by filling a rectangle with a tiled
 * brush of small dots. It follows property changes through the pattern, its shape and the shape's
 * Points, moving the canvas anchor when a position changes and invalidating the generator when the
 * grid changes. GetGenerator sizes the rectangle from the grid, raising the spacing to at least
 * VISUAL_MIN_SPACING and reducing the count to match, and records the dot layout in brushParams.
 * UpdateBrush then builds or rescales a DrawingBrush from those parameters, tiled at the outer
 * pattern's spacing and painted with the brush from the PointBrush attached property.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Ex = Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Controls
{
    internal class PointPattern : VisiblePattern
    {
        private const double VISUAL_MIN_SPACING = 0.8;  // [mm]
        private const double POINT_RADIUS = 0.3;  // [mm]

        /// <summary>
        /// Draws one dot per grid point from the parameters in brushParams, each with the radius
        /// POINT_RADIUS on both axes.
        /// </summary>
        private readonly GeometryGenerator brushPatternGenerator = new EllipseGenerator(POINT_RADIUS, POINT_RADIUS);

        /// <summary>
        /// brushParams describes the layout of the current generator; lastBrushParams describes the
        /// layout the current brush drawing was built from, and UpdateBrush compares the two to
        /// decide whether to rebuild.
        /// </summary>
        private PatternParameters brushParams, lastBrushParams;
        private DrawingBrush? brush;
        private Brush? pointBrush;

        public override double UiCanvasBottom
        {
            get
            {
                if (Pattern == null)
                    return 0;

                if (Pattern.Shape?.Points != null)
                {
                    // Value as set in the XML or valid when defined in the UI (will not be negative)
                    var definedHeight = Math.Max(Pattern.Shape.Points.YPosition.ToMillimeter(), MinVisibleYPos);
                    // The anchor is the pattern Y plus the Points Y offset clamped from below; for
                    // example, with VisualOverflowFactor 1 and a shape 10 mm high, a Points Y of
                    // -8 mm is clamped to -5 mm.
                    return Pattern.YPosition.ToMillimeter() + definedHeight;
                }

                // Special case 3
                return Pattern.YPosition.ToMillimeter();
            }
        }

        public override double UiCanvasLeft
        {
            get
            {
                if (Pattern == null)
                    return 0;

                if (Pattern.Shape?.Points != null)
                {
                    // Value as set in the XML or valid when defined in the UI (will not be negative)
                    var definedWidth = Math.Max(Pattern.Shape.Points.XPosition.ToMillimeter(), MinVisibleXPos);
                    // Same clamping as UiCanvasBottom, applied on the X axis using the shape
                    // width.
                    return Pattern.XPosition.ToMillimeter() + definedWidth;
                }

                // Special case 3 - Points set equal to shape's center for some reason!!!
                return Pattern.XPosition.ToMillimeter();
            }
        }

        /// <summary>
        /// These dereference Pattern.Shape without checks, so they are read only after Shape.Points
        /// has been confirmed non-null.
        /// </summary>
        private double MinVisibleXPos => -(VisualOverflowFactor * Pattern.Shape.SizeX.ToMillimeter() / 2);
        private double MinVisibleYPos => -(VisualOverflowFactor * Pattern.Shape.SizeY.ToMillimeter() / 2);

        /// <summary>
        /// Attached so the point color can be set on elements in the markup; BrushChanged forwards
        /// it to the PointPattern found in that element's DataContext.
        /// </summary>
        public static readonly DependencyProperty PointBrushProperty =
            DependencyProperty.RegisterAttached("PointBrush", typeof(Brush), typeof(PointPattern), new PropertyMetadata(null, BrushChanged));

        public DrawingBrush? Brush
        {
            get => brush;
            set
            {
                // Check uses object as DrawingBrush doesn't implement "=="
                if (object.Equals(brush, value))
                {
                    return;
                }

                brush = value;

                // Freezing makes the brush immutable before it is handed to bindings through the
                // change notification below.
                if (brush != null && brush.CanFreeze)
                    brush.Freeze();

                NotifyPropertyChanged(nameof(Brush));
            }
        }

        public static Brush? GetPointBrush(DependencyObject obj)
            => (Brush?)obj.GetValue(PointBrushProperty);

        public static void SetPointBrush(DependencyObject obj, Brush? value)
            => obj.SetValue(PointBrushProperty, value);

        /// <summary>
        /// Detaches handlers from the old pattern, its shape and its points, then attaches to the
        /// new pattern. OnShapeChanged(false) attaches the shape and points handlers without
        /// invalidating the generator here, before base.OnPatternChanged runs with the new pattern.
        /// </summary>
        protected override void OnPatternChanged(Ex.Pattern? oldPattern, Ex.Pattern? newPattern)
        {
            if (oldPattern != null)
            {
                oldPattern.PropertyChanged -= Pattern_PropertyChanged;

                if (oldPattern.Shape != null)
                {
                    oldPattern.Shape.PropertyChanged -= Shape_PropertyChanged;

                    if (oldPattern.Shape.Points != null)
                        oldPattern.Shape.Points.PropertyChanged -= Points_PropertyChanged;
                }
            }

            if (newPattern != null)
                newPattern.PropertyChanged += Pattern_PropertyChanged;

            OnShapeChanged(false);

            base.OnPatternChanged(oldPattern, newPattern);
        }

        protected override GeometryGenerator? GetGenerator()
        {
            // With no Points there is no grid to draw, so no geometry is produced; otherwise
            // building the generator also overwrites brushParams.
            if (Pattern.Shape?.Points == null)
            {
                return null;
            }

            return GetPointPatternGenerator(Pattern.Shape.Points);
        }

        protected override void UpdateGeometry()
        {
            // The base update runs first; the brush is refreshed afterwards only while geometry is
            // shown and a generator exists.
            base.UpdateGeometry();
            if (ShowGeometry && Generator != null)
                UpdateBrush();
        }

        private static void BrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d.GetDataContext<PointPattern>() is not PointPattern pattern)
                return;

            // Only a non-null Brush is forwarded; clearing the attached value leaves the current
            // point brush unchanged.
            if (e.NewValue is Brush newBrush)
                pattern.SetPointBrush(newBrush);
        }

        private void Pattern_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Replacing the shape resubscribes to it and forces the generator to be rebuilt.
            if (e.PropertyName == nameof(Pattern.Shape))
                OnShapeChanged(true);
        }

        /// <summary>Call OnPointsChanged in case shape is set, otherwise mark the brush as invalid</summary>
        /// <param name="invalidate">Also invalidate generator?</param>
        private void OnShapeChanged(bool invalidate)
        {
            if (Pattern?.Shape != null)
            {
                Pattern.Shape.PropertyChanged += Shape_PropertyChanged;
                OnPointsChanged(invalidate);
            }
            else
            {
                // Resetting to NoPattern stops SetPointBrush from rebuilding the brush while there
                // is no grid.
                brushParams = PatternParameters.NoPattern;
                InvalidateGenerator();
            }
        }

        private void Shape_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Pattern.Shape.Points))
                OnPointsChanged(true);
        }

        /// <summary>Call OnPointsChanged in case shape is set, otherwise mark the brush as invalid</summary>
        /// <param name="invalidate">Also invalidate generator?</param>
        private void OnPointsChanged(bool invalidate)
        {
            if (Pattern.Shape.Points != null)
            {
                // When the Points pattern is absent, brushParams is reset to NoPattern instead,
                // for the same reason as in OnShapeChanged.
                Pattern.Shape.Points.PropertyChanged += Points_PropertyChanged;
            }
            else
            {
                brushParams = PatternParameters.NoPattern;
            }

            if (invalidate)
                InvalidateGenerator();
        }

        private void Points_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Position changes only move the canvas anchor, the four grid properties rebuild the
            // generator, and every other property is ignored.
            switch (e.PropertyName)
            {
                case nameof(Pattern.Shape.Points.XPosition):
                    NotifyPropertyChanged(nameof(UiCanvasLeft));
                    return;
                case nameof(Pattern.Shape.Points.YPosition):
                    NotifyPropertyChanged(nameof(UiCanvasBottom));
                    return;
                case nameof(Pattern.Shape.Points.XRepetition):
                case nameof(Pattern.Shape.Points.XSpacing):
                case nameof(Pattern.Shape.Points.YRepetition):
                case nameof(Pattern.Shape.Points.YSpacing):
                    break;
                default:
                    return;
            }

            InvalidateGenerator();
        }

        private void SetPointBrush(Brush? brush)
        {
            // Reference comparison; assigning the same brush instance again does nothing.
            if (pointBrush == brush)
                return;
            pointBrush = brush;
            if (brushParams != PatternParameters.NoPattern)
            {
                // Setting the field to null, bypassing the setter, makes UpdateBrush take its full
                // rebuild branch so the new color is applied.
                this.brush = null;
                UpdateBrush();
            }
        }

        private int LimitRepetitions(double range, int rep, double spacing, out double limitedSpacing)
        {
            limitedSpacing = spacing;
            // With fewer than two points the spacing plays no role, so the count and spacing pass
            // through unchanged.
            if (rep < 2)
                return rep;

            if (spacing >= VISUAL_MIN_SPACING)
                return rep;

            limitedSpacing = VISUAL_MIN_SPACING;

            // For example, 50 points at 0.2 mm span 10 mm, which needs 12.5 points at the 0.8 mm
            // minimum; unless the visible limit from range is smaller, the result is rounded up to
            // 13, and it is never below 2.
            double maxReal = rep * spacing / VISUAL_MIN_SPACING;
            double maxVisible = range * VisualOverflowFactor / VISUAL_MIN_SPACING;

            return Math.Max(2, (int)Math.Ceiling(Math.Min(maxReal, maxVisible)));
        }

        private GeometryGenerator? GetPointPatternGenerator(Ex.Pattern pointPattern)
        {
            // The range is the Points bounding width plus the negative part of its clamped X
            // offset; for example, an offset of -2 mm adds 2 mm, and a positive offset adds
            // nothing.
            var numBrushPointsX = LimitRepetitions(
                 pointPattern.BoundingRect.SizeRangeX.Max.ToMillimeter() + Math.Abs(Math.Min(0, Math.Max(pointPattern.XPosition.ToMillimeter(), MinVisibleXPos))),
                 pointPattern.XRepetition,
                 pointPattern.XSpacing.ToMillimeter(),
                 out var brushSpacingX);

            var numBrushPointsY = LimitRepetitions(
                 pointPattern.BoundingRect.SizeRangeY.Max.ToMillimeter() + Math.Abs(Math.Min(0, Math.Max(pointPattern.YPosition.ToMillimeter(), MinVisibleYPos))),
                 pointPattern.YRepetition,
                 pointPattern.YSpacing.ToMillimeter(),
                 out var brushSpacingY);

            brushParams = new PatternParameters(
                POINT_RADIUS, POINT_RADIUS, brushSpacingX, brushSpacingY, numBrushPointsX, numBrushPointsY);

            // Fill by rectangle defined by X and Y periods * repetitions \
            // As the rectangle is centered on the center of the first circle, corners must be shifted by the point radius
            var patternWidth = ((numBrushPointsX - 1) * brushSpacingX) + 2 * POINT_RADIUS;
            // For example, 13 points at 0.8 mm give 12 × 0.8 + 0.6 = 10.2 mm.
            var patternHeight = ((numBrushPointsY - 1) * brushSpacingY) + 2 * POINT_RADIUS;
            return new RectangleGenerator(patternWidth, patternHeight);
        }

        private void UpdateBrush()
        {
            if (!ShowGeometry)
                return;

            Drawing? drawing;
            // For reasons unexplored, setting DrawingBrush.Drawing will throw:
            // - Layout cycle detected. UIElements.
            // And giving both Viewport and Viewbox will do nothing.

            var spacing = new Size(Pattern.XSpacing.ToMillimeter(), Pattern.YSpacing.ToMillimeter());
            Size brushSize;
            // The geometry is regenerated when the layout differs from the one the brush was built
            // from, or when the brush was cleared.
            if (lastBrushParams != brushParams || brush == null)
            {
                var geometry = brushPatternGenerator.Generate(brushParams);
                brushSize = geometry.Bounds.Size;
                if (geometry.CanFreeze)
                    geometry.Freeze();

                drawing = new GeometryDrawing(pointBrush, null, geometry);
                lastBrushParams = brushParams;
            }
            else if (spacing != brush.Viewport.Size)
            {
                // Only scaling needs to be changed. It does not create new viewport by itself.
                drawing = brush.Drawing;
                // Reuses the existing drawing and only retiles it at the new spacing.
                brushSize = drawing.Bounds.Size;
            }
            else
            {
                // Neither the layout nor the spacing has changed, so the current brush is kept.
                return;
            }

            // For single point patterns, spacing is 0.
            // The pattern brush is filled from previous section, center may be not at 0, 0 even though Points element is not set.
            if (Pattern.XRepetition < 2)
                spacing.Width = Math.Max(spacing.Width, brushSize.Width);
            // For example, a single repetition with spacing 0 and a 0.6 mm tall drawing gets a
            // tile height of 0.6 mm, so the tile is never empty.
            if (Pattern.YRepetition < 2)
                spacing.Height = Math.Max(spacing.Height, brushSize.Height);

            // Viewport and viewbox share the same absolute rectangle at the origin, with no
            // stretch, so the drawing is cropped to one spacing cell and repeated once per
            // outer-pattern period.
            Brush = new DrawingBrush(drawing)
            {
                TileMode = TileMode.Tile,
                Stretch = Stretch.None,
                ViewportUnits = BrushMappingMode.Absolute,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewport = new System.Windows.Rect(spacing),
                Viewbox = new System.Windows.Rect(spacing)
            };
        }
    }
}
