using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    /// <summary>
    /// Marker on the video overlay that the user places with the mouse. Its offset from the centre is
    /// kept as a fraction of the shown image (x right, y down), so 0.5 is the right or lower edge.
    /// </summary>
    public class Selector : Canvas
    {
        private const double MarkerSize = 20;
        private readonly Ellipse marker = new Ellipse { Width = MarkerSize, Height = MarkerSize, Stroke = Brushes.Lime, StrokeThickness = 2 };
        private Vector offset;
        private bool dragging;

        public Selector()
        {
            Background = Brushes.Transparent;
            Children.Add(marker);
            SizeChanged += (s, e) => PlaceMarker();
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
        }

        /// <summary>The marker returns to the centre when the camera changes.</summary>
        public Selector(InstrumentController.InstrumentController instrumentController) : this()
        {
            instrumentController.CameraChanged += (s, e) => Dispatcher.BeginInvoke(() => TrySetNormalizedOffset(new Vector()));
        }

        /// <summary>Raised when the user has placed the marker.</summary>
        public event EventHandler PositionSelected;

        /// <summary>Raised on every release of the left mouse button over the selector.</summary>
        public event EventHandler LeftMouseButtonUp;

        /// <summary>Multiple reports every click as a selection, also where the marker cannot move.</summary>
        public SelectorStyle SelectorStyle { get; set; }

        public bool IsMovable { get; set; } = true;

        /// <summary>
        /// The offset as a fraction of the full frame at the given digital zoom (100 % = as shown), or
        /// null while the selector has no size.
        /// </summary>
        public Vector? GetNormalizedOffset(QuantifiedValuePercentage zoom)
        {
            double percent = zoom.QuantifiedValue.Percent;
            if (ActualWidth <= 0 || ActualHeight <= 0 || percent <= 0)
                return null;
            return offset * (100 / percent);
        }

        /// <summary>False, leaving the marker where it is, when the offset lies outside the image.</summary>
        public bool TrySetNormalizedOffset(Vector normalized)
        {
            if (double.IsNaN(normalized.X) || double.IsNaN(normalized.Y) || Math.Abs(normalized.X) > 0.5 || Math.Abs(normalized.Y) > 0.5)
                return false;
            offset = normalized;
            PlaceMarker();
            return true;
        }

        private void PlaceMarker()
        {
            SetLeft(marker, (0.5 + offset.X) * ActualWidth - MarkerSize / 2);
            SetTop(marker, (0.5 + offset.Y) * ActualHeight - MarkerSize / 2);
        }

        private void MoveTo(Point p)
        {
            if (ActualWidth > 0 && ActualHeight > 0)
                TrySetNormalizedOffset(new Vector(p.X / ActualWidth - 0.5, p.Y / ActualHeight - 0.5));
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsMovable)
                return;
            dragging = CaptureMouse();
            MoveTo(e.GetPosition(this));
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (dragging)
                MoveTo(e.GetPosition(this));
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bool moved = dragging;
            if (dragging)
            {
                dragging = false;
                ReleaseMouseCapture();
            }
            if (moved || SelectorStyle == SelectorStyle.Multiple)
                PositionSelected?.Invoke(this, EventArgs.Empty);
            LeftMouseButtonUp?.Invoke(this, EventArgs.Empty);
        }
    }
}
