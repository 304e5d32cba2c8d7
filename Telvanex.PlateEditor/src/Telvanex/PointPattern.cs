/*
 * Shows a pattern whose shape carries a nested points pattern as a rectangle filled with a tiled
 * DrawingBrush of small ellipses. It listens for changes on the pattern, its shape and the nested
 * points, and either refreshes the canvas position or invalidates the generator. Computing the
 * generator also records the brush parameters, with spacing widened to a visible minimum and
 * repetitions clamped to the visible range. UpdateGeometry then rebuilds or reuses the cached
 * brush. The point fill comes from the attached PointBrush property, which is forwarded through
 * the data context of the element it is set on.
 */
using Telvanex.PlateEditor.DataTypes;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Telvanex
{
namespace PlateEditor
{
namespace Controls
{
    class PointPattern: VisiblePattern, INotifyPropertyChanged
    {
        /// <summary>
        /// Smaller spacings are widened to this value so that neighbouring points stay
        /// distinguishable on screen.
        /// </summary>
        const double VISUAL_MIN_SPACING = 0.8;  // In millimeter.
        const double POINT_RADIUS = 0.3;        // In millimeter.

        /// <summary>
        /// Changes are forwarded to the PointPattern found in the element's data context.
        /// </summary>
        public static readonly DependencyProperty PointBrushProperty
            = DependencyProperty.RegisterAttached("PointBrush"
                , typeof(Brush), typeof(PointPattern)
                , new PropertyMetadata(null, BrushChanged));

        private readonly GeometryGenerator brushPatternGenerator
            = new EllipseGenerator(POINT_RADIUS, POINT_RADIUS);
        /// <summary>
        /// Set by each GetPointPatternGenerator call, or set to NoPattern when there is no shape or
        /// no points.
        /// </summary>
        private PatternParameters brushParams;
        /// <summary>
        /// Holds the parameters the cached brush was built from. A mismatch with brushParams forces
        /// a rebuild.
        /// </summary>
        private PatternParameters lastBrushParams;

        private DrawingBrush brush;
        /// <summary>
        /// Stays null until the attached property supplies a brush.
        /// </summary>
        private Brush pointBrush;

        // Bottom coordinate of the pattern in millimeters on the WPF canvas
        public override double UiCanvasBottom
        {
            get
            {
                if (Pattern == null)
                    return 0;

                if (Pattern.Shape?.Points != null)
                {
                    // The points offset is clamped at the negative half of the shape size scaled
                    // by VisualOverflowFactor. For example, if that scaled size is 10 mm, a points
                    // Y of -8 mm becomes -5 mm before the pattern's Y is added.
                    double yOffset = System.Math.Max(Pattern.Shape.Points.YPosition.ToMillimeter(), MinVisibleYPos);
                    return Pattern.YPosition.ToMillimeter() + yOffset;
                }
                else
                {
                    return Pattern.YPosition.ToMillimeter();
                }
            }
        }

        // Left coordinate of the pattern in millimeters on the WPF canvas
        public override double UiCanvasLeft
        {
            get
            {
                if (Pattern == null)
                    return 0;

                if (Pattern.Shape?.Points != null)
                {
                    double xOffset = System.Math.Max(Pattern.Shape.Points.XPosition.ToMillimeter(), MinVisibleXPos);
                    return Pattern.XPosition.ToMillimeter() + xOffset;
                }
                else
                {
                    return Pattern.XPosition.ToMillimeter();
                }
            }
        }

        // Only counts left to right overflow, for no rep it's the size of a point
        private double MinVisibleXPos => -(VisualOverflowFactor * Pattern.Shape.SizeX.ToMillimeter() / 2);

        // Only counts top to bottom overflow, for no rep it's the size of a point
        private double MinVisibleYPos => -(VisualOverflowFactor * Pattern.Shape.SizeY.ToMillimeter() / 2);

        public DrawingBrush Brush
        {
            get => brush;
            set
            {
                // An equal brush skips the freeze and the change notification.
                if (object.Equals(brush, value))
                    return;

                brush = value;
                // Freezing makes the brush immutable, so WPF need not track changes to it.
                if (brush != null && brush.CanFreeze)
                    brush.Freeze();

                NotifyPropertyChanged(nameof(Brush));
            }
        }

        public static Brush GetPointBrush(DependencyObject obj)
        {
            return (Brush)obj.GetValue(PointBrushProperty);
        }

        public static void SetPointBrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(PointBrushProperty, value);
        }

        /// <summary>
        /// Handlers are removed from the old pattern, its shape and its points, but only the
        /// pattern-level handler is attached here. OnShapeChanged then hooks the current Pattern's
        /// shape and points.
        /// </summary>
        protected override void OnPatternChanged(Pattern oldPattern, Pattern newPattern)
        {
            if (oldPattern != null)
            {
                oldPattern.PropertyChanged -= Pattern_PropertyChanged;
                if (oldPattern.Shape != null)
                {
                    oldPattern.Shape.PropertyChanged -= Shape_PropertyChanged;
                    if (oldPattern.Shape.Points != null)
                    {
                        oldPattern.Shape.Points.PropertyChanged -= Points_PropertyChanged;
                    }
                }
            }
            if (newPattern != null)
            {
                newPattern.PropertyChanged += Pattern_PropertyChanged;
            }

            // Passing false skips generator invalidation, except when there is no shape. In that
            // case OnShapeChanged always invalidates.
            OnShapeChanged(false);

            base.OnPatternChanged(oldPattern, newPattern);
        }

        /// <summary>
        /// Returns null when the shape has no points. Otherwise the call also updates brushParams
        /// as a side effect.
        /// </summary>
        protected override GeometryGenerator GetGenerator()
        {
            if (Pattern.Shape?.Points == null)
                return null;
            return GetPointPatternGenerator(Pattern.Shape.Points);
        }

        protected override void UpdateGeometry()
        {
            base.UpdateGeometry();

            if (ShowGeometry && Generator != null)
            {
                UpdateBrush();
            }
        }

        private static void BrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Does nothing unless d is a FrameworkElement whose DataContext is a PointPattern.
            var pointPattern = d.GetDataContext<PointPattern>();
            if (pointPattern == null)
                return;

            // Values that are not a Brush, including null, are ignored, so the previous point fill
            // is kept.
            if (e.NewValue is Brush brush)
            {
                pointPattern.SetPointBrush(brush);
            }
        }

        private void Pattern_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Pattern.Shape))
            {
                OnShapeChanged(true);
            }
        }

        /// <summary>
        /// With no shape, the brush parameters are reset and the generator is invalidated whatever
        /// invalidate says.
        /// </summary>
        private void OnShapeChanged(bool invalidate)
        {
            if (Pattern?.Shape != null)
            {
                Pattern.Shape.PropertyChanged += Shape_PropertyChanged;
                OnPointsChanged(invalidate);
            }
            else
            {
                brushParams = PatternParameters.NoPattern;
                InvalidateGenerator();
            }
        }

        private void Shape_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Pattern.Shape.Points))
            {
                OnPointsChanged(true);
            }
        }

        private void OnPointsChanged(bool invalidate)
        {
            if (Pattern.Shape.Points != null)
            {
                Pattern.Shape.Points.PropertyChanged += Points_PropertyChanged;
            }
            else
            {
                // With no points there is nothing to tile, so SetPointBrush will not rebuild the
                // brush.
                brushParams = PatternParameters.NoPattern;
            }
            if (invalidate)
            {
                InvalidateGenerator();
            }
        }

        /// <summary>
        /// Names are matched against Pattern's properties because the points object is itself a
        /// Pattern. A position change only moves the element on the canvas, while a repetition or
        /// spacing change alters the rectangle size and the tiling, so it needs a new generator.
        /// </summary>
        private void Points_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Pattern.XPosition):
                    NotifyPropertyChanged(nameof(UiCanvasLeft));
                    break;
                case nameof(Pattern.YPosition):
                    NotifyPropertyChanged(nameof(UiCanvasBottom));
                    break;
                case nameof(Pattern.XRepetition):
                case nameof(Pattern.XSpacing):
                case nameof(Pattern.YRepetition):
                case nameof(Pattern.YSpacing):
                    InvalidateGenerator();
                    break;
            }
        }

        private void SetPointBrush(Brush brush)
        {
            if (pointBrush == brush)
                return;

            pointBrush = brush;

            // Clearing the cached brush forces UpdateBrush into its rebuild branch with the new
            // fill. With no pattern, the brush is only stored for later use.
            if (brushParams != PatternParameters.NoPattern)
            {
                this.brush = null;
                UpdateBrush();
            }
        }

        /// <summary>
        /// Returns the repetitions to draw along one axis, and through limitedSpacing the spacing
        /// to draw them with.
        /// </summary>
        private int LimitRepetitions(double range, int rep, double spacing, out double limitedSpacing)
        {
            limitedSpacing = spacing;

            // Zero or one repetition draws a single point, so the spacing does not matter.
            if (rep < 2)
            {
                return rep;
            }

            // When the spacing is already visible, the three-argument overload decides the count
            // and the spacing is kept.
            if (spacing >= VISUAL_MIN_SPACING)
            {
                return LimitRepetitions(range, rep, spacing);
            }

            limitedSpacing = VISUAL_MIN_SPACING;

            // Both ranges are counts of 0.8 mm steps. For example, 10 repetitions at 0.2 mm span 2
            // mm, which gives 2.5 steps. A 4 mm range with a factor of 1 allows 5, and the smaller
            // value rounds up to 3 points.
            double requestedRange = (rep * spacing) / VISUAL_MIN_SPACING;
            double allowedRange = range * VisualOverflowFactor / VISUAL_MIN_SPACING;

            var clampedRepetitions = (int)System.Math.Ceiling(System.Math.Min(requestedRange, allowedRange));

            // Keeps at least two points so a repeated pattern never collapses to one.
            return System.Math.Max(2, clampedRepetitions);
        }

        private GeometryGenerator GetPointPatternGenerator(Pattern pointPattern)
        {
            // The range is the largest bounding size plus any negative part of the points offset,
            // clamped at MinVisibleXPos. For example, an X of -3 mm with a limit of -5 mm adds 3
            // mm, while a positive X adds nothing.
            var xRep = LimitRepetitions(
               pointPattern.BoundingRect.SizeRangeX.Max.ToMillimeter()
                + System.Math.Abs(System.Math.Min(0, System.Math.Max(pointPattern.XPosition.ToMillimeter(), MinVisibleXPos))),
                pointPattern.XRepetition, pointPattern.XSpacing.ToMillimeter(), out double limitedXSpacing
            );
            var yRep = LimitRepetitions(
                pointPattern.BoundingRect.SizeRangeY.Max.ToMillimeter()
                + System.Math.Abs(System.Math.Min(0, System.Math.Max(pointPattern.YPosition.ToMillimeter(), MinVisibleYPos))),
                pointPattern.YRepetition, pointPattern.YSpacing.ToMillimeter(), out double limitedYSpacing
            );

            brushParams = new PatternParameters(
                POINT_RADIUS,
                POINT_RADIUS,
                limitedXSpacing,
                limitedYSpacing,
                xRep,
                yRep
            );
            // Covers the span from the first to the last point centre plus one radius at each end.
            // For example, 3 repetitions at 0.8 mm give 1.6 + 0.6 = 2.2 mm.
            double rectSizeX = (xRep - 1) * limitedXSpacing + 2 * POINT_RADIUS;
            double rectSizeY = (yRep - 1) * limitedYSpacing + 2 * POINT_RADIUS;
            return new RectangleGenerator(rectSizeX, rectSizeY);
        }

        /// <summary>
        /// The tile equals one spacing cell. It is built either from fresh geometry or by reusing
        /// the cached drawing with a new viewport.
        /// </summary>
        private void UpdateBrush()
        {
            if (!ShowGeometry)
                return;

            // The tile size comes from the outer Pattern's spacing, not from the limited spacing
            // held in brushParams.
            Size brushSpacing = new Size(Pattern.XSpacing.ToMillimeter(), Pattern.YSpacing.ToMillimeter());

            Drawing pointDrawing;
            Size pointSize;
            if (lastBrushParams != brushParams || brush == null)
            {
                // Update the geometry of the brush if the parameters changed or there is
                // no cached brush.
                var geometry = brushPatternGenerator.Generate(brushParams);
                pointSize = geometry.Bounds.Size;
                if (geometry.CanFreeze)
                    geometry.Freeze();
                pointDrawing = new GeometryDrawing(pointBrush, null, geometry);
                lastBrushParams = brushParams;
            }
            else if (brushSpacing != brush.Viewport.Size)
            {
                // If the brush has changed viewport (the generator was invalidate
                // and now generates geometry with the same parameters as the cached brush)
                // we be sure we update the viewport to the geometry used to generate the cached
                // brush.
                pointDrawing = brush.Drawing;
                // The cached drawing and its bounds are reused, and only the tile size changes.
                pointSize = pointDrawing.Bounds.Size;
            }
            else
            {
                // No need to update the brush
                return;
            }

            // If no repetitions are set the spacing is ignored, so expand the viewport to at
            // least the pattern size
            if (Pattern.XRepetition < 2)
                brushSpacing.Width = System.Math.Max(brushSpacing.Width, pointSize.Width);
            // As for X, a lone point is not clipped by a tile smaller than the point.
            if (Pattern.YRepetition < 2)
                brushSpacing.Height = System.Math.Max(brushSpacing.Height, pointSize.Height);

            // Create a new drawing brush
            Brush = new DrawingBrush(pointDrawing)
            {
                TileMode = TileMode.Tile,
                Stretch = Stretch.None,
                ViewportUnits = BrushMappingMode.Absolute,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(brushSpacing),
                Viewbox = new Rect(brushSpacing),
            };
        }
    }
}
}
}
