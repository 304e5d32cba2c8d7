/*
 * Content control that carries an angle, horizontal and vertical scale factors and a render origin
 * as dependency properties, so they can be bound, styled and animated. The class only stores these
 * values and contains no code that applies them to its content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    public class RotateControl : ContentControl
    {
        /// <summary>
        /// Angle defaults to 0, and both scale factors below default to 1.
        /// </summary>
        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register("Angle", typeof(double), typeof(RotateControl),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register("ScaleX", typeof(double), typeof(RotateControl),
                new PropertyMetadata(1.0));

        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register("ScaleY", typeof(double), typeof(RotateControl),
                new PropertyMetadata(1.0));

        /// <summary>
        /// Default origin is (0.5, 0.5); Point is a struct, so the shared default metadata value
        /// cannot be changed through one control.
        /// </summary>
        public static readonly DependencyProperty RenderOriginProperty =
            DependencyProperty.Register("RenderOrigin", typeof(Point), typeof(RotateControl),
                new PropertyMetadata(new Point(0.5, 0.5)));

        public double Angle
        {
            get => (double)GetValue(AngleProperty);
            set => SetValue(AngleProperty, value);
        }

        public double ScaleX
        {
            get => (double)GetValue(ScaleXProperty);
            set => SetValue(ScaleXProperty, value);
        }

        public double ScaleY
        {
            get => (double)GetValue(ScaleYProperty);
            set => SetValue(ScaleYProperty, value);
        }

        public Point RenderOrigin
        {
            get => (Point)GetValue(RenderOriginProperty);
            set => SetValue(RenderOriginProperty, value);
        }
    }
}
