/*
 * A WPF user control that holds the view parameters of a 3D preview as dependency properties so
 * they can be bound, and changes them from mouse input: a left-drag rotates, a right-drag pans and
 * the wheel zooms. On a mouse press it stores the current values, each only the first time, so
 * ResetCmd can restore them later. A System.Timers timer fires every second on a pool thread and
 * marshals onto the application dispatcher to refresh ElapsedTime. Dispose unhooks and releases
 * the timer, and the close handler calls a removal callback supplied by the creator.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Timers;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using Timer = System.Timers.Timer;

namespace Telvanex.Actions.Print3D
{
    public partial class Preview3DControl : UserControl, IDisposable
    {
        public static readonly DependencyProperty OffsetXProperty =
           DependencyProperty.Register("OffsetX", typeof(double), typeof(Preview3DControl), new PropertyMetadata(0.0));
        public static readonly DependencyProperty OffsetZProperty =
           DependencyProperty.Register("OffsetZ", typeof(double), typeof(Preview3DControl), new PropertyMetadata(10.0));
        public static readonly DependencyProperty RotationProperty =
           DependencyProperty.Register("Rotation", typeof(double), typeof(Preview3DControl), new PropertyMetadata(0.0));
        public static readonly DependencyProperty RotationAxisProperty =
          DependencyProperty.Register("RotationAxis", typeof(Vector3D), typeof(Preview3DControl), new PropertyMetadata(new Vector3D(1, 0, 0)));
        public static readonly DependencyProperty YawProperty =
            DependencyProperty.Register("Yaw", typeof(double), typeof(Preview3DControl), new PropertyMetadata(0.0));
        public static readonly DependencyProperty ZoomFactorProperty =
            DependencyProperty.Register("ZoomFactor", typeof(double), typeof(Preview3DControl), new PropertyMetadata(2.0));

        /// <summary>
        /// Time since construction, refreshed once a second by OnTimedEvent.
        /// </summary>
        public static readonly DependencyProperty ElapsedTimeProperty =
            DependencyProperty.Register("ElapsedTime", typeof(TimeSpan), typeof(Preview3DControl), new PropertyMetadata(TimeSpan.FromSeconds(0)));

        private DateTime StartTime;
        private Timer Timer;
        private bool isDisposed;

        /// <summary>
        /// Set only between mouse down and mouse up; while set, it holds the pointer position of
        /// the previous move event, not the press point.
        /// </summary>
        private Point? startPos;
        /// <summary>
        /// These snapshots are filled on the first press and never cleared, so a reset returns to
        /// the view from before the first drag, not the most recent one.
        /// </summary>
        private double? initialOffsetX;
        private double? initialOffsetZ;
        private double? initialRotation;
        /// <summary>
        /// Starts at 2, the ZoomFactor default, so ResetView always has a zoom value to restore
        /// even before any mouse input.
        /// </summary>
        private double? initialZoomFactor = 2;
        private double? initialYaw;
        private Vector3D? initialRotationAxis;

        private Action RemovePreview3DControl;

        public double OffsetX
        {
            get { return (double)GetValue(OffsetXProperty); }
            set { SetValue(OffsetXProperty, value); }
        }
        public double OffsetZ
        {
            get { return (double)GetValue(OffsetZProperty); }
            set { SetValue(OffsetZProperty, value); }
        }
        public double Rotation
        {
            get { return (double)GetValue(RotationProperty); }
            set { SetValue(RotationProperty, value); }
        }
        public Vector3D RotationAxis
        {
            get { return (Vector3D)GetValue(RotationAxisProperty); }
            set { SetValue(RotationAxisProperty, value); }
        }
        public double Yaw
        {
            get { return (double)GetValue(YawProperty); }
            set { SetValue(YawProperty, value); }
        }

        public double ZoomFactor
        {
            get { return (double)GetValue(ZoomFactorProperty); }
            set { SetValue(ZoomFactorProperty, value); }
        }

        public TimeSpan ElapsedTime
        {
            get { return (TimeSpan)GetValue(ElapsedTimeProperty); }
            set { SetValue(ElapsedTimeProperty, value); }
        }

        public System.Windows.Input.ICommand ResetCmd { get; }

        public Preview3DControl(Action RemovePreview3DControl)
        {
            this.RemovePreview3DControl = RemovePreview3DControl;
            this.ResetCmd = new Base.Commands.DelegateCmdNoParam(ResetView);
            InitializeComponent();
            this.ElapsedTime = TimeSpan.FromSeconds(0);

            // Elapsed is raised on a thread-pool thread, not the UI thread, and repeats every 1000
            // ms because AutoReset is true.
            Timer = new System.Timers.Timer(1000);
            this.Timer.Interval = 1000;
            this.Timer.Enabled = true;
            this.Timer.AutoReset = true;
            this.Timer.Elapsed += OnTimedEvent;
            this.StartTime = DateTime.Now;
            Timer.Start();
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Dependency properties can only be set on the thread that owns them, hence the
            // dispatcher hop; Invoke blocks the timer thread until the assignment runs.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                this.ElapsedTime = e.SignalTime - this.StartTime;
            });
        }

        #region Handling mouse events

        private void Viewport3D_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!initialZoomFactor.HasValue)
                initialZoomFactor = ZoomFactor;
            // A standard wheel notch has a Delta of 120, giving -0.12, so rolling forward lowers
            // ZoomFactor.
            Zoom(e.Delta * -0.001);
        }

        private void Viewport3D_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this.startPos.HasValue)
                return;

            Point pt = e.GetPosition(this);
            // The offset is measured from the previous event and startPos then moves forward, so
            // each event applies only the increment since the last one.
            Vector offset = pt - this.startPos.Value;
            this.startPos = pt;
            if (e.LeftButton == MouseButtonState.Pressed)
                Rotate(offset);
            if (e.RightButton == MouseButtonState.Pressed)
                Move(offset);
            // Both buttons can be held at once, in which case a single move both rotates and pans.
            e.Handled = true;
        }

        private void Viewport3D_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.startPos = e.GetPosition(this);
            RecordValuesBeforeMove();
        }

        private void Viewport3D_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.startPos = null;
        }

        private void Zoom(double delta)
        {
            // A step that would leave the factor at or below 0.1 is dropped instead of clamped:
            // from 0.2, a delta of -0.12 would give 0.08, so ZoomFactor stays 0.2.
            if (ZoomFactor + delta > 0.1)
            {
                ZoomFactor += delta;
            }
        }
        #endregion

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            popUp.Visibility = Visibility.Visible;
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            popUp.Visibility = Visibility.Collapsed;
        }

        private void SeverelyZoomOut(object sender, RoutedEventArgs e)
        {
            if (!initialZoomFactor.HasValue)
                initialZoomFactor = ZoomFactor;
            // Adds a full unit in one step, with no upper limit.
            ZoomFactor += 1;
        }

        private void Rotate(Vector mouseMove)
        {
            // Half a unit per pixel. Yaw is in degrees, as the conversion to radians below shows.
            // The rotation axis is rebuilt in the XY plane from Yaw, so a Yaw of 90 gives the axis
            // (0,1,0).
            mouseMove *= 0.5;
            Yaw -= mouseMove.X;
            double rad = Yaw * Math.PI / 180;
            this.RotationAxis = new Vector3D(Math.Cos(rad), Math.Sin(rad), 0);
            Rotation += mouseMove.Y;
        }

        private void Move(Vector move)
        {
            // Scaling by ZoomFactor makes panning faster when zoomed out: at ZoomFactor 2, a
            // 10-pixel drag moves the offset by 3.6. Screen Y grows downward and feeds OffsetZ.
            move *= 0.18 * ZoomFactor;
            OffsetX += move.X;
            OffsetZ += move.Y;
        }

        private void RecordValuesBeforeMove()
        {
            if (!initialOffsetX.HasValue)
                initialOffsetX = OffsetX;
            if (!initialOffsetZ.HasValue)
                initialOffsetZ = OffsetZ;
            if (!initialRotation.HasValue)
                initialRotation = Rotation;
            if (!initialRotationAxis.HasValue)
                initialRotationAxis = RotationAxis;
            if (!initialYaw.HasValue)
                initialYaw = Yaw;

        }

        /// <summary>
        /// Removal is left to the creator's callback; this handler does not dispose the control.
        /// </summary>
        private void RemovePreview3DControl_Event(object sender, RoutedEventArgs e)
        {
            this.RemovePreview3DControl.Invoke();
        }

        private void ResetView()
        {
            // Only captured values are restored, so before any press only ZoomFactor changes.
            if (initialOffsetX.HasValue)
                OffsetX = initialOffsetX.Value;
            if (initialOffsetZ.HasValue)
                OffsetZ = initialOffsetZ.Value;
            if (initialRotation.HasValue)
                Rotation = initialRotation.Value;
            if (initialRotationAxis.HasValue)
                RotationAxis = initialRotationAxis.Value;
            if (initialYaw.HasValue)
                Yaw = initialYaw.Value;
            if (initialZoomFactor.HasValue)
                ZoomFactor = initialZoomFactor.Value;
        }

        #region disposable impl.
        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second call a no-op; the timer is released the same way whatever
            // value disposing has.
            if (!this.isDisposed)
            {
                this.Timer.Elapsed -= OnTimedEvent;
                this.Timer.Dispose();
            }

            this.isDisposed = true;
        }
        #endregion
    }
}
