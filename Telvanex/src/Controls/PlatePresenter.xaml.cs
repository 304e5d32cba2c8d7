using Telvanex.Base.Plates;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for PlatePresenter.xaml
    /// </summary>
    public partial class PlatePresenter : UserControl
    {
        public PlatePresenter()
        {
            InitializeComponent();
        }

        #region Display Mode

        /// <summary>
        /// Defaults to NonInteractive, so clicks are ignored and probes cannot be selected until
        /// the mode is changed.
        /// </summary>
        public static readonly DependencyProperty DisplayModeProperty =
          DependencyProperty.Register("DisplayMode", typeof(PlateDisplayMode), typeof(PlatePresenter),
            new PropertyMetadata(PlateDisplayMode.NonInteractive, DisplayModePropertyChanged));

        private static void DisplayModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PlatePresenter p)
            {
                // Coercion of CanSelectProbes does not rerun by itself, so each mode change
                // re-evaluates it here. Without this call, leaving Interactive would keep a true
                // value.
                d.CoerceValue(PlatePresenter.CanSelectProbesProperty);
            }
        }

        /// <summary>
        /// Indicates where the control can be interacted with by the user, or is just a static display
        /// </summary>
        public PlateDisplayMode DisplayMode
        {
            get => (PlateDisplayMode)GetValue(DisplayModeProperty);
            set { SetValue(DisplayModeProperty, value); }
        }

        #endregion

        #region CanSelectProbes

        public static readonly DependencyProperty CanSelectProbesProperty =
           DependencyProperty.Register("CanSelectProbes", typeof(bool), typeof(PlatePresenter), new PropertyMetadata(false, propertyChangedCallback: null, coerceValueCallback: CoerceCanSelect));
        private static object CoerceCanSelect(DependencyObject d, object baseValue)
        {
            if (d is PlatePresenter p)
            {
                // Outside Interactive mode the effective value is always false. The base value is
                // kept, so a true set earlier comes back when the mode returns to Interactive.
                if (p.DisplayMode != PlateDisplayMode.Interactive)
                {
                    return false;
                }
            }
            return baseValue;
        }
        /// <summary>
        /// Flag if probes can be selected. This is combined with the Probes <see cref="IPlatePos.CanSelect"/> property,
        /// the probe will be selectable only if both are true.
        /// </summary>
        public bool CanSelectProbes
        {
            get => (bool)GetValue(CanSelectProbesProperty);
            set { SetValue(CanSelectProbesProperty, value); }
        }
        #endregion

        #region attached properties

        public static readonly DependencyProperty ProbeSelectionModeProperty = DependencyProperty.RegisterAttached("ProbeSelectionMode",
            typeof(SelectionMode), typeof(PlatePresenter), new PropertyMetadata(defaultValue: SelectionMode.Single));

        public static SelectionMode GetProbeSelectionMode(DependencyObject obj)
        {
            return (SelectionMode)obj.GetValue(ProbeSelectionModeProperty);
        }

        public static void SetProbeSelectionMode(DependencyObject obj, SelectionMode value)
        {
            obj.SetValue(ProbeSelectionModeProperty, value);
        }

        #endregion

        #region RequestPlateMove Event

        /// <summary>
        /// Event args for the <see cref="RequestPlateMoveEvent"/>
        /// </summary>
        public class PlateMoveRequestArgs: RoutedEventArgs
        {
            /// <summary>
            /// the plate which should move
            /// </summary>
            public IPlate Plate { get; }
            /// <summary>
            /// the new target
            /// </summary>
            public PlatePos2D RelativeTarget { get; }
            /// <summary>
            /// If <see langword="true"/> the plate should be moved to the exact target position.
            /// </summary>
            public bool SnapIntoSampleArea { get; }
            /// <summary>
            /// Create a new instance
            /// </summary>
            public PlateMoveRequestArgs(IPlate plate, PlatePos2D relativeTarget, bool snap):base(PlatePresenter.RequestPlateMoveEvent)
            {
                Plate = plate;
                RelativeTarget = relativeTarget;
                SnapIntoSampleArea = snap;
            }
        }

        /// <summary>
        /// Raised when the user requests a plate movement.
        /// Uses the <see cref="PlateMoveRequestArgs"/>
        /// </summary>
        public static readonly RoutedEvent RequestPlateMoveEvent = EventManager.RegisterRoutedEvent("RequestPlateMove",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PlatePresenter)
            );

        /// <summary>
        /// Raised when the user requests a plate movement.
        /// </summary>
        public event RoutedEventHandler RequestPlateMove
        {
            add { AddHandler(RequestPlateMoveEvent, value); }
            remove { RemoveHandler(RequestPlateMoveEvent, value); }
        }

        #endregion

        private void platePresenter_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if(DisplayMode != PlateDisplayMode.Interactive)
            {
                return;
            }
            // Without a plate as data context there is nothing to move, so the click is left
            // unhandled.
            if(DataContext is not IPlate plate)
            {
                return;
            }
            var source = e.GetPosition(this);
            // Scale the click into fractions of the control size before passing it to
            // GetPosFromUIPoint. For example, a click at (150, 50) in a 300 x 100 control gives
            // (0.5, 0.5).
            source.X /= ActualWidth;
            source.Y /= ActualHeight;
            var target = plate.GetPosFromUIPoint(source);
            // Every request raised from a click asks to snap into the sample area.
            var args = new PlateMoveRequestArgs(plate, target, true);
            RaiseEvent(args);
            // Marking the mouse event handled stops MouseUp from bubbling further. The move
            // request travels as its own bubbling event.
            e.Handled = true;
        }
    }
}
