/*
 * Draws a circular progress arc by writing geometry into two parts of the control template: an
 * ArcSegment and the PathFigure that holds it. OnApplyTemplate looks the parts up and draws once.
 * After that, changes to Percentage or Radius re-run UpdateArc, which does nothing until both
 * parts exist. The arc starts at the top of a circle whose bounding box is Diameter wide, with its
 * corner at the origin. It ends at the point Percentage/100 of a full turn clockwise from the top.
 * Setting Radius also keeps Diameter and Center in step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.Controls
{
    public class RoundProgressIndicator : Control
    {
        private const string ArcSegmentPartName = "PART_ArcSegment";
        private const string PathFigurePartName = "PART_PathFigure";

        /// <summary>
        /// UseAnimation, IsInfinite and InnerRotation have no change callbacks, and UpdateArc does
        /// not read them; this class only stores them.
        /// </summary>
        public static readonly DependencyProperty UseAnimationProperty;
        public static readonly DependencyProperty IsInfiniteProperty;
        public static readonly DependencyProperty PercentageProperty;

        public static readonly DependencyProperty RadiusProperty;
        /// <summary>
        /// The defaults for Diameter and Center match the default Radius of 5. OnRadiusChanged
        /// rewrites both whenever Radius changes, so a value set on them directly lasts only until
        /// the next Radius change.
        /// </summary>
        public static readonly DependencyProperty DiameterProperty;
        public static readonly DependencyProperty CenterProperty;

        public static readonly DependencyProperty InnerRotationProperty;

        /// <summary>
        /// Template parts, which stay null when the template lacks them or holds another type,
        /// because the lookup uses as.
        /// </summary>
        private ArcSegment arcSegment;
        private PathFigure pathFigure;

        static RoundProgressIndicator()
        {
            UseAnimationProperty = DependencyProperty.Register(
                    "UseAnimation",
                    typeof(bool),
                    typeof(RoundProgressIndicator),
                    new PropertyMetadata(false));

            IsInfiniteProperty = DependencyProperty.Register(
                    "IsInfinite",
                    typeof(bool),
                    typeof(RoundProgressIndicator),
                    new PropertyMetadata(false));

            PercentageProperty = DependencyProperty.Register(
                    "Percentage",
                    typeof(double),
                    typeof(RoundProgressIndicator),
                    new PropertyMetadata(0.0D, OnTargetPercentageChanged));

            RadiusProperty = DependencyProperty.Register(
                    "Radius",
                    typeof(double),
                    typeof(RoundProgressIndicator),
                    new PropertyMetadata(5.0D, OnRadiusChanged));

            DiameterProperty = DependencyProperty.Register(
                    "Diameter",
                    typeof(double),
                    typeof(RoundProgressIndicator),
                    new PropertyMetadata(10.0D));

            CenterProperty = DependencyProperty.Register(
                    "Center",
                    typeof(System.Windows.Point),
                    typeof(RoundProgressIndicator),
                    new PropertyMetadata(new System.Windows.Point(5.0D, 5.0D)));

            InnerRotationProperty = DependencyProperty.Register(
                    "InnerRotation",
                    typeof(double),
                    typeof(RoundProgressIndicator),
                    new PropertyMetadata(0.0D));

            DefaultStyleKeyProperty.OverrideMetadata(
                    typeof(RoundProgressIndicator),
                    new FrameworkPropertyMetadata(typeof(RoundProgressIndicator)));
        }

        public RoundProgressIndicator()
        {
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            arcSegment = GetTemplateChild(ArcSegmentPartName) as ArcSegment;
            pathFigure = GetTemplateChild(PathFigurePartName) as PathFigure;
            // Draws once now, because Percentage and Radius may have been set before the template
            // was applied, when UpdateArc returned early.
            UpdateArc();
        }

        public bool UseAnimation
        {
            get { return (bool)GetValue(UseAnimationProperty); }
            set { SetValue(UseAnimationProperty, value); }
        }

        public bool IsInfinite
        {
            get { return (bool)GetValue(IsInfiniteProperty); }
            set { SetValue(IsInfiniteProperty, value); }
        }

        public double Percentage
        {
            get { return (double)GetValue(PercentageProperty); }
            set { SetValue(PercentageProperty, value); }
        }

        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        public double Diameter
        {
            get { return (double)GetValue(DiameterProperty); }
            set { SetValue(DiameterProperty, value); }
        }

        public System.Windows.Point Center
        {
            get { return (System.Windows.Point)GetValue(CenterProperty); }
            set { SetValue(CenterProperty, value); }
        }

        public double InnerRotation
        {
            get { return (double)GetValue(InnerRotationProperty); }
            set { SetValue(InnerRotationProperty, value); }
        }

        private static void OnTargetPercentageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var roundProgressBar = (RoundProgressIndicator)d;
            roundProgressBar.UpdateArc();
        }

        private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var roundProgressBar = (RoundProgressIndicator)d;
            var radius = (double)e.NewValue;
            // Example: Radius 8 gives Diameter 16 and Center (8, 8).
            roundProgressBar.Diameter = radius * 2;
            roundProgressBar.Center = new System.Windows.Point(radius, radius);
            roundProgressBar.UpdateArc();
        }

        private void UpdateArc()
        {
            if (arcSegment == null || pathFigure == null)
            {
                return;
            }

            // Clamps to 0..100, so 150 draws a full circle and -5 draws nothing.
            var pct = Math.Max(0, Math.Min(Percentage, 100));

            var angle = (pct * 360) / 100.0;

            // At zero the start and end are both the top point (Radius, 0), which gives an empty
            // arc, so nothing visible is drawn.
            if (pct <= 0.0)
            {
                arcSegment.Point = new System.Windows.Point(Radius, 0);
                arcSegment.Size = new System.Windows.Size(Radius, Radius);
                arcSegment.IsLargeArc = false;
                pathFigure.StartPoint = new System.Windows.Point(Radius, 0);
                return;
            }

            var startPoint = new System.Windows.Point(Radius, 0);
            // Example with Radius 10 and 25 percent: angle 90 gives (10, 0) relative to the
            // center, shifted to (20, 10), the middle of the right edge.
            var endPoint = ComputeCartesianCoordinate(angle, Radius);
            endPoint.X += Radius;
            endPoint.Y += Radius;
            // Past half a turn, for example 75 percent (270 degrees), the large-arc flag makes the
            // segment take the long way round the circle.
            var largeArc = angle > 180.0;
            var arcSize = new System.Windows.Size(Radius, Radius);

            pathFigure.StartPoint = startPoint;

            // If start and end points overlap, the arc will not be drawn, 
            // so adjust end point slightly to allow at least some display
            if (Math.Abs(startPoint.X - endPoint.X) < 0.01 && Math.Abs(startPoint.Y - endPoint.Y) < 0.01)
                endPoint.X -= 0.01;

            // At 100 percent, angle 360 lands back on the start point, and the 0.01 nudge above
            // turns the arc into a near-complete circle.
            arcSegment.Point = endPoint;
            arcSegment.Size = arcSize;
            arcSegment.IsLargeArc = largeArc;
        }

        /// <summary>
        /// Converts an angle, measured clockwise from the top, into a point relative to the
        /// circle's center in screen coordinates where Y grows downward. Subtracting 90 degrees
        /// moves zero from the right-hand side to the top, so angle 0 gives (0, -radius).
        /// </summary>
        private static System.Windows.Point ComputeCartesianCoordinate(double angle, double radius)
        {
            // convert to radians
            var angleRad = (Math.PI / 180.0) * (angle - 90);

            var coordX = radius * Math.Cos(angleRad);
            var coordY = radius * Math.Sin(angleRad);

            return new System.Windows.Point(coordX, coordY);
        }
    }
}
