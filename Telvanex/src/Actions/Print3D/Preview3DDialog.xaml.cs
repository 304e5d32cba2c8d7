/*
 * Hosts an interactive 3D preview of a structure described by the view model's move instructions,
 * with mouse-driven orbit, pan and zoom held in dependency properties, and a play mode that steps
 * an index through those instructions. A mouse press captures each camera value the first time it
 * is seen, and ResetCmd restores exactly those captured values. Play forward and reverse run on a
 * background task that moves StartVoxelForPlayMode one step every 500 ms. Pressing either play
 * button again cancels the shared CancellationTokenSource, which the loop then replaces so the
 * next run starts uncancelled. Dispose cancels and disposes the current source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Telvanex.Base.Commands;


namespace Telvanex.Actions.Print3D
{
    public partial class Preview3DDialog : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The view model becomes the DataContext before InitializeComponent runs. When
        /// isFileAddedToListTool is set, the structure gets a fixed solid diffuse colour, assigned
        /// through the dispatcher.
        /// </summary>
        public Preview3DDialog(Preview3DVM preview3DVM, bool isFileAddedToListTool)
        {
            DataContext = preview3DVM;
            Preview3DVM = preview3DVM;
            ResetCmd = new DelegateCmdNoParam(ResetView);

            InitializeComponent();

            StartVoxelForPlayMode = 0;
            IsStopped = true;
            if (isFileAddedToListTool)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.structureGeometry.Material = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(255, 217, 83, 25)));
                });
            }

            // Called unconditionally so the view model receives index 0 even when MoveInstructions
            // is empty, a case where the setter above skips the call.
            this.Preview3DVM.UpdateLatestVoxelWhenPlaying(0);

            // The first source for play mode; each finished playback replaces it.
            cts = new CancellationTokenSource();
        }

        private int startVoxelForPlayMode = 0;

        /// <summary>
        /// True while no playback task is running; the play buttons read it to choose between
        /// starting and cancelling.
        /// </summary>
        public bool IsStopped
        {
            get { return isStopped; }
            set
            { 
                isStopped = value;
                NotifyPropertyChanged("IsStopped");
            }
        }

        /// <summary>
        /// The index captured on each preview text input; brojka_TextChanged restores it when the
        /// typed text fails IsValid.
        /// </summary>
        int ValueBeforeChange;

        /// <summary>
        /// The view model is only told about values below the instruction count. Larger values are
        /// still stored and raised: with 5 instructions, setting 5 skips the update.
        /// </summary>
        public int StartVoxelForPlayMode
        {
            get { return startVoxelForPlayMode; }
            set 
            { 
                startVoxelForPlayMode = value;

                if (value < MoveInstructions.Count)
                {
                    this.Preview3DVM.UpdateLatestVoxelWhenPlaying(value);
                }

                NotifyPropertyChanged("StartVoxelForPlayMode");
            }
        }

        Preview3DVM Preview3DVM;

        #region MoveInstructions

        /// <summary>
        /// These pass through to the view model on every access, so all bounds checks use the
        /// current instruction list.
        /// </summary>
        MoveInstruction FirstMoveInstruction => Preview3DVM.FirstMoveInstruction;
        IList<MoveInstruction> MoveInstructions => Preview3DVM.MoveInstructions;

        #endregion

        #region Transforms

        /// <summary>
        /// Camera values are dependency properties so they can be bound from XAML. Their defaults
        /// are registered below: OffsetZ 10, ZoomFactor 2, and an axis along X.
        /// </summary>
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

        #endregion

        #region Properties

        private MeshGeometry3D structureGeometryPlayMode;
        public MeshGeometry3D StructureGeometryPlayMode
        {
            get { return structureGeometryPlayMode; }
            set 
            {
                // Assigning the same instance returns early without notifying. The play loops
                // assign a fresh empty mesh each step, so every step notifies.
                if(object.Equals(structureGeometryPlayMode, value))
                {
                    return;
                }

                structureGeometryPlayMode = value; 
                NotifyPropertyChanged("StructureGeometryPlayMode");
            }
        }

        #endregion

        #region HelpMethods

        #region INotify

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The callers here pass explicit names, so the CallerMemberName default is not relied on.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region Mouse Actions

        /// <summary>
        /// The last mouse position during a drag. Null means no press is active, and MouseMove then
        /// does nothing.
        /// </summary>
        private Point? startPos = null;

        public static readonly DependencyProperty OffsetXProperty = DependencyProperty.Register("OffsetX", typeof(double), typeof(Preview3DDialog), new PropertyMetadata(0d));
        public static readonly DependencyProperty OffsetZProperty = DependencyProperty.Register("OffsetZ", typeof(double), typeof(Preview3DDialog), new PropertyMetadata(10d));
        public static readonly DependencyProperty RotationProperty = DependencyProperty.Register("Rotation", typeof(double), typeof(Preview3DDialog), new PropertyMetadata(0d));
        public static readonly DependencyProperty RotationAxisProperty = DependencyProperty.Register("RotationAxis", typeof(Vector3D), typeof(Preview3DDialog), new PropertyMetadata(new Vector3D(1, 0, 0)));
        public static readonly DependencyProperty YawProperty = DependencyProperty.Register("Yaw", typeof(double), typeof(Preview3DDialog), new PropertyMetadata(0d));
        public static readonly DependencyProperty ZoomFactorProperty = DependencyProperty.Register("ZoomFactor", typeof(double), typeof(Preview3DDialog), new PropertyMetadata(2d));

        public ICommand ResetCmd { get; }

        /// <summary>
        /// Starts at 2, matching the ZoomFactor default, and is never cleared. The null checks in
        /// the zoom handlers therefore never replace it, and ResetView always returns zoom to 2.
        /// </summary>
        double? initialZoomFactor = 2;

        private void Viewport3D_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (initialZoomFactor == null)
            {
                initialZoomFactor = ZoomFactor;
            }

            // The wheel delta is scaled by -0.001, so one upward notch (delta 120) lowers
            // ZoomFactor by 0.12.
            Zoom(e.Delta * -.001);
        }

        private void SeverelyZoomOut(object sender, RoutedEventArgs e)
        {
            if (initialZoomFactor == null)
            {
                initialZoomFactor = ZoomFactor;
            }

            // Adds 1 with no bound check, unlike Zoom.
            ZoomFactor += 1;
        }

        private void Viewport3D_MouseMove(object sender, MouseEventArgs e)
        {
            if (startPos == null)
            {
                return;
            }

            var newPos = e.GetPosition(this);
            // The delta is measured from the previous move event, not from the drag start, so
            // motion is applied incrementally. With both buttons held, the same delta drives both
            // rotate and pan.
            var delta = newPos - startPos.Value;
            startPos = newPos;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Rotate(delta);
            }

            if (e.RightButton == MouseButtonState.Pressed)
            {
                Move(delta);
            }

            e.Handled = true;
        }

        private void Viewport3D_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a drag and captures the reset baseline for any value not yet recorded.
            startPos = e.GetPosition(this);
            RecordValuesBeforeMove();
        }

        private void Viewport3D_MouseUp(object sender, MouseButtonEventArgs e)
        {
            startPos = null;
        }

        private double? initialOffsetX = null, initialOffsetZ = null,
            initialRotation = null, initialYaw = null;

        private Vector3D? initialRotationAxis = null;

        /// <summary>
        /// A delta is applied only if the result stays above 0.1. At 0.2, a delta of -0.12 would
        /// give 0.08, so it is ignored rather than clamped.
        /// </summary>
        private void Zoom(double delta)
        {
            var newZoom = ZoomFactor + delta;

            if (newZoom > .1)
            {
                ZoomFactor += delta;
            }
        }

        /// <summary>
        /// Half the pixel movement becomes degrees. A horizontal drag changes Yaw, which sets the
        /// axis to (cos yaw, sin yaw, 0); a vertical drag adds to Rotation. Dragging 20 px left
        /// raises Yaw by 10, giving an axis of about (0.985, 0.174, 0).
        /// </summary>
        private void Rotate(Vector mouseMove)
        {
            mouseMove *= .5;
            Yaw -= mouseMove.X;
            var angle = Yaw * Math.PI / 180;

            RotationAxis = new Vector3D(Math.Cos(angle), Math.Sin(angle), 0);
            Rotation += mouseMove.Y;
        }

        private void Move(Vector move)
        {
            // Panning scales with zoom: at ZoomFactor 2, a 10 px drag moves 3.6 units. Screen Y
            // feeds OffsetZ.
            move *= .18 * ZoomFactor;

            OffsetX += move.X;
            OffsetZ += move.Y;
        }

        /// <summary>
        /// Each value is captured only while it is still null, so the baseline is the state before
        /// the first drag and later drags never overwrite it.
        /// </summary>
        private void RecordValuesBeforeMove()
        {
            if (initialOffsetX == null)
            {
                initialOffsetX = OffsetX;
            }

            if (initialOffsetZ == null)
            {
                initialOffsetZ = OffsetZ;
            }

            if (initialRotation == null)
            {
                initialRotation = Rotation;
            }

            if (initialRotationAxis == null)
            {
                initialRotationAxis = RotationAxis;
            }

            if (initialYaw == null)
            {
                initialYaw = Yaw;
            }
        }

        /// <summary>
        /// Restores only the values that have been captured; before any mouse press, only zoom
        /// changes.
        /// </summary>
        private void ResetView()
        {
            if (initialOffsetX != null)
            {
                OffsetX = initialOffsetX.Value;
            }

            if (initialOffsetZ != null)
            {
                OffsetZ = initialOffsetZ.Value;
            }

            if (initialRotation != null)
            {
                Rotation = initialRotation.Value;
            }

            if (initialRotationAxis != null)
            {
                RotationAxis = initialRotationAxis.Value;
            }

            if (initialYaw != null)
            {
                Yaw = initialYaw.Value;
            }

            if (initialZoomFactor != null)
            {
                ZoomFactor = initialZoomFactor.Value;
            }
        }

        #endregion

        #region PlayMode

        /// <summary>
        /// Accepts an integer from 0 to Count-1, or the empty string. With 3 instructions, "2"
        /// passes while "3", "-1" and "a" fail.
        /// </summary>
        public bool IsValid(string str)
        {
            if (int.TryParse(str, out int voxelIndex))
            {
                if (voxelIndex < 0 || voxelIndex >= MoveInstructions.Count)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                if (str == "")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        bool isStopped = true;

        private void Increment(object sender, RoutedEventArgs e)
        {
            // Stops at the last index. With an empty list the bound is -1, so nothing changes.
            if (StartVoxelForPlayMode < MoveInstructions.Count - 1)
            {
                StartVoxelForPlayMode += 1;
            }
        }

        /// <summary>
        /// Runs on a worker task. Cancellation is checked only after the sleep and the mesh swap,
        /// so a stop request ends the loop after the current step. A new source is then installed,
        /// because a cancelled one stays cancelled, and the final index is sent to the view model
        /// again.
        /// </summary>
        private void playForward(CancellationToken token)
        {
            while (StartVoxelForPlayMode < MoveInstructions.Count - 1)
            {
                StartVoxelForPlayMode += 1;

                System.Threading.Thread.Sleep(500);

                // Quickly construct an empty structure in between.

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Created on the UI thread because MeshGeometry3D is a DispatcherObject tied
                    // to the thread that creates it.
                    StructureGeometryPlayMode = new MeshGeometry3D(); 
                });

                if (token.IsCancellationRequested == true)
                {
                    break;
                }
            }

            cts = new CancellationTokenSource();
            IsStopped = true;

            this.Preview3DVM.UpdateLatestVoxelWhenPlaying(StartVoxelForPlayMode);
        }

        CancellationTokenSource cts;

        /// <summary>
        /// While playback runs, this only cancels, and the loop itself sets IsStopped back to true.
        /// Otherwise it marks playback as running and starts the loop with the current token.
        /// </summary>
        private void PlayForwardOrStop(object sender, RoutedEventArgs e)
        {
            if (IsStopped == false)
            {
                cts.Cancel();

                return;
            }

            IsStopped = false;

            Task.Run(() => playForward(cts.Token));
        }

        /// <summary>
        /// Both buttons share cts, so either one stops whichever direction is running.
        /// </summary>
        private void PlayInReverseOrStop(object sender, RoutedEventArgs e)
        {
            if (IsStopped == false)
            {
                cts.Cancel();

                return;
            }

            IsStopped = false;

            Task.Run(() => playInReverse(cts.Token));
        }

        /// <summary>
        /// Mirrors playForward, stepping down until index 0.
        /// </summary>
        private void playInReverse(CancellationToken token)
        {
            while (StartVoxelForPlayMode > 0)
            {
                StartVoxelForPlayMode -= 1;

                System.Threading.Thread.Sleep(500);

                // Quickly construct an empty structure in between.

                Application.Current.Dispatcher.Invoke(() =>
                {
                    StructureGeometryPlayMode = new MeshGeometry3D();
                });

                if (token.IsCancellationRequested == true)
                {
                    break;
                }
            }

            cts = new CancellationTokenSource();
            IsStopped = true;

            this.Preview3DVM.UpdateLatestVoxelWhenPlaying(StartVoxelForPlayMode);
        }

        private void brojka_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Snapshots the index before typed text is applied, giving brojka_TextChanged a value
            // to fall back to.
            ValueBeforeChange = StartVoxelForPlayMode;
        }

        private void brojka_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Invalid text sends the index back to the snapshot. Valid text is not parsed here.
            if(IsValid(((TextBox)sender).Text) == false)
            {
                StartVoxelForPlayMode = ValueBeforeChange;
            }
        }

        private void Decrement(object sender, RoutedEventArgs e)
        {
            // Stops at 0.
            if(StartVoxelForPlayMode > 0)
            {
                StartVoxelForPlayMode -= 1;
            }
        }

        #endregion

        #endregion

        #region Dispose

        bool isDisposed = false;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Cancels any running playback and disposes the source only on the first call. Later calls
        /// just set the flag again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                cts.Cancel();
                cts.Dispose();
            }
            isDisposed = true;
        }

        #endregion
    }
}
