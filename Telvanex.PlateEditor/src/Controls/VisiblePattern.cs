/*
 * Abstract WPF element that turns a Pattern into a frozen Geometry for display, with subclasses
 * supplying the GeometryGenerator and the canvas position. Setting Pattern moves the
 * PropertyChanged subscription to the new pattern and rebuilds the generator. Pattern changes are
 * then routed by name: position changes only re-raise the canvas properties, repetition and
 * spacing changes regenerate the geometry, and size or shape changes rebuild the generator first.
 * Geometry is null while ShowGeometry is false or no generator exists. Repetition counts are
 * capped by the visible range and by a total element count.
 */
using Telvanex.PlateEditor.DataTypes;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Telvanex.PlateEditor.Controls
{
    internal abstract class VisiblePattern : FrameworkElement, INotifyPropertyChanged
    {
        /// <summary>
        /// Multiplier on the pattern's range in LimitRepetitions, so a few repetitions past the
        /// bounding size still draw.
        /// </summary>
        public const double VisualOverflowFactor = 1.2;

        public static readonly DependencyProperty PatternProperty = DependencyProperty.Register("Pattern", typeof(Pattern), typeof(VisiblePattern),
            new PropertyMetadata(null, PatternChanged));

        /// <summary>
        /// No default value is given, so it starts false; toggling it regenerates or clears
        /// Geometry.
        /// </summary>
        public static readonly DependencyProperty ShowGeometryProperty = DependencyProperty.Register("ShowGeometry", typeof(bool), typeof(VisiblePattern),
            new PropertyMetadata(ShowGeometryChanged));

        private Geometry geometry;

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract double UiCanvasBottom { get; }

        public abstract double UiCanvasLeft { get; }

        public Pattern Pattern
        {
            get => (Pattern)GetValue(PatternProperty);
            set => SetValue(PatternProperty, value);
        }

        public bool ShowGeometry
        {
            get => (bool)GetValue(ShowGeometryProperty);
            set => SetValue(ShowGeometryProperty, value);
        }

        public Geometry Geometry
        {
            get => geometry;
            private set
            {
                if (Equals(geometry, value))
                {
                    return;
                }
                geometry = value;
                // Frozen geometry is immutable in WPF and can be shared across threads without
                // change tracking.
                if (geometry?.CanFreeze == true)
                {
                    geometry?.Freeze();
                }
                NotifyPropertyChanged();
                // The canvas properties are raised with Geometry so bindings re-read the subclass
                // values after each new geometry.
                NotifyPropertyChanged("UiCanvasLeft");
                NotifyPropertyChanged("UiCanvasBottom");
            }
        }

        protected GeometryGenerator Generator { get; private set; }

        protected abstract GeometryGenerator GetGenerator();

        protected virtual void OnPatternChanged(Pattern oldPattern, Pattern newPattern)
        {
            // Without detaching, the old pattern would keep driving updates on this element.
            if (oldPattern != null)
            {
                oldPattern.PropertyChanged -= Pattern_PropertyChanged;
            }

            if (newPattern != null)
            {
                newPattern.PropertyChanged += Pattern_PropertyChanged;
            }

            InvalidateGenerator();
        }

        protected virtual void UpdateGeometry()
        {
            if (ShowGeometry && Generator != null)
            {
                var param = GetPatternParameters();
                Geometry = Generator.Generate(param);
            }
            else
            {
                Geometry = null;
            }
        }

        protected void InvalidateGenerator()
        {
            // A new generator is requested on every call; without a pattern it is null, and
            // UpdateGeometry then clears Geometry.
            Generator = Pattern != null ? GetGenerator() : null;
            UpdateGeometry();
        }

        protected void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected static int LimitRepetitions(double range, int rep, double spacing)
        {
            // Zero or negative spacing gives a single repetition and avoids dividing by zero.
            if (spacing <= double.Epsilon)
            {
                return 1;
            }
            // For example, range 50 mm, spacing 10 mm and 20 repetitions give min(20, ceil(50 ×
            // 1.2 / 10)) = 6.
            return Math.Min(rep, (int)Math.Ceiling(range * VisualOverflowFactor / spacing));
        }

        private static void ShowGeometryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The old and new values are compared, so only a real change regenerates.
            if (d is VisiblePattern p && !Equals(e.OldValue, e.NewValue))
            {
                p.UpdateGeometry();
            }
        }

        private static void PatternChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as VisiblePattern)?.OnPatternChanged(e.OldValue as Pattern, e.NewValue as Pattern);
        }

        private void Pattern_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "XPosition":
                    NotifyPropertyChanged("UiCanvasLeft");
                    break;

                case "YPosition":
                    NotifyPropertyChanged("UiCanvasBottom");
                    break;

                case "XRepetition":
                case "YRepetition":
                case "XSpacing":
                case "YSpacing":
                    UpdateGeometry();
                    break;

                case "ShapeSizeMM":
                case "Shape":
                    InvalidateGenerator();
                    break;
            }
        }

        /// <summary>
        /// Spacings are converted to millimetres, and repetitions are limited to what the bounding
        /// rectangle's largest size can show.
        /// </summary>
        private PatternParameters GetPatternParameters()
        {
            double xSpacing = Pattern.XSpacing.ToMillimeter();
            double ySpacing = Pattern.YSpacing.ToMillimeter();
            int xRep = LimitRepetitions(Pattern.BoundingRect.SizeRangeX.Max.ToMillimeter(), Pattern.XRepetition, xSpacing);
            int yRep = LimitRepetitions(Pattern.BoundingRect.SizeRangeY.Max.ToMillimeter(), Pattern.YRepetition, ySpacing);

            const int maxElementCount = 384;
            int total = xRep * yRep;
            // Both counts are scaled by the same factor, which keeps their ratio. For example, 40
            // × 40 = 1600 gives f = sqrt(384 / 1600) ≈ 0.49 and ceil(19.6) = 20 per axis, so 400
            // elements: rounding up can go slightly over the cap.
            if (total > maxElementCount)
            {
                double f = Math.Sqrt((double)maxElementCount / total);
                xRep = (int)Math.Ceiling(f * xRep);
                yRep = (int)Math.Ceiling(f * yRep);
            }


            // The geometry is built at the origin; XPosition and YPosition reach the view only
            // through UiCanvasLeft and UiCanvasBottom.
            return new PatternParameters(0, 0, xSpacing, ySpacing, xRep, yRep);
        }
    }
}
