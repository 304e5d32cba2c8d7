/*
 * Draws the worktable as a WPF control: two plates, a rectangle showing the allowed XY movement,
 * live dots for the probe and the top camera, a camera toggle button and a popup for choosing
 * points on a plate pattern. Positions come from a SignalStream that is subscribed on Loaded and
 * released on Unloaded. Each sample is sent to the dispatcher and placed on a millimetre canvas
 * with negated coordinates. Property changes and the CameraChanged event of the instrument
 * controller drive the toggle button's state, its rotation animation and the movement rectangle. A
 * plate move request either runs MoveCmd at once or opens the point chooser, which closes when the
 * command leaves Idle or the chooser asks to close.
 */
using Telvanex.Settings;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Telvanex.Worktable;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Controls;
using Telvanex.Base.Plates;
using Telvanex.Actions;
using System.Windows.Controls.Primitives;
using static Telvanex.Devices.Bot;
using System.Windows.Shapes;
using Shape = System.Windows.Shapes.Shape;
using Point = System.Windows.Point;
using Telvanex.Data;
using System.Threading.Channels;

namespace Telvanex.Tools
{
    public partial class WorktableView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The setter raises PropertyChanged for MoveCmd on every assignment, even when the same
        /// command is assigned again.
        /// </summary>
        private AfmCmd moveCmd;
        public AfmCmd MoveCmd { get { return moveCmd; } set { moveCmd = value; NotifyPropertyChanged("MoveCmd"); } }

        /// <summary>
        /// The constructor only accepts a stream of at most 10 samples per second; the subscription
        /// is made in WorktableView_Loaded.
        /// </summary>
        private readonly SignalStream<Pos3D> posStream;

        private bool isZoomed;
        /// <summary>
        /// Created on the first ShowPointChooser call with that call's plate and reused afterwards;
        /// later calls only run InitPos.
        /// </summary>
        private PlatePointChooserVM pointChooserVM;
        private Popup pointChooserTool;
        /// <summary>
        /// Set by PlatePresenter_PreviewMouseUp and consumed by ShowPointChooser, which highlights
        /// the shape, keeps it in the popup's Tag and clears this field.
        /// </summary>
        private Shape clickedShape;

        /// <summary>
        /// Invoked again on every CameraChanged call, so the rectangle always reflects the current
        /// probe range.
        /// </summary>
        private Func<PosRange2D> probeRangeXYmethod;
        private Worktable.Worktable worktable;
        private Telvanex.InstrumentController.InstrumentController instrumentController;
        /// <summary>
        /// Guards against adding or removing the stream client twice when Loaded or Unloaded
        /// repeats.
        /// </summary>
        private bool IsSetUp;

        /// <summary>
        /// Kept in stage units and shifted by the top camera offset when that camera is active;
        /// PlatePresenter_RequestPlateMove checks targets against it.
        /// </summary>
        public PosRange2D movementRangeXY;

        private bool areLeftPlateAndMovementToPortButtonsEnabled;

        public Telvanex.InstrumentController.InstrumentController InstrumentController
        {
            get => instrumentController;
            set => instrumentController = value;
        }

        public bool AreLeftPlateAndMovementToPortButtonsEnabled
        {
            get => areLeftPlateAndMovementToPortButtonsEnabled;
            set
            {
                if (value != areLeftPlateAndMovementToPortButtonsEnabled)
                {
                    areLeftPlateAndMovementToPortButtonsEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsZoomed
        {
            get { return isZoomed; }
            set
            {
                if (isZoomed == value) return;
                isZoomed = value;
                NotifyPropertyChanged();
            }
        }

        public SpecialXYPositions LeftPort => SpecialXYPositions.LeftLoadingPort;
        public SpecialXYPositions RightPort => SpecialXYPositions.RightLoadingPort;

        // Named inside the button's resources, which get no generated fields.
        private Storyboard toggleCameraStoryBoard => (Storyboard)toggleCamera.Resources["toggleCameraStoryBoard"];
        /// <summary>
        /// The To value of this first storyboard child sets the rotation angle, which
        /// SetAngleOfCameraAndRotate chooses before each Begin.
        /// </summary>
        private DoubleAnimation animationToggleCamera => (DoubleAnimation)toggleCameraStoryBoard.Children[0];

        public WorktableView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// InitializeComponent runs first so that toggleCamera exists before EnableSwitching and
        /// SetAngleOfCameraAndRotate touch it. A StreamFreq of 10 is accepted and 11 throws.
        /// </summary>
        public WorktableView(SignalStream<Pos3D> posStream, Func<PosRange2D> probeRangeXYmethod, Telvanex.InstrumentController.InstrumentController instrumentController)
        {
            InitializeComponent();

            if (posStream.StreamFreq > 10)
            {
                throw new ArgumentException("Input stream is expected to deliver low sampled data", "posStream");
            }

            this.posStream = posStream;
            this.probeRangeXYmethod = probeRangeXYmethod;
            this.InstrumentController = instrumentController;
            // Brings the button state and angle in line with the controller once, before any
            // change events arrive.
            EnableSwitching();
            SetAngleOfCameraAndRotate();
            this.InstrumentController.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(this.InstrumentController.SupportCamSwitches))
                {
                    EnableSwitching();
                }

                if (e.PropertyName == nameof(this.InstrumentController.ActiveCamera))
                {
                    SetAngleOfCameraAndRotate();
                }
                if(e.PropertyName == nameof(this.InstrumentController.IsCameraSwitchEnabled))
                {
                    // Runs on the application's dispatcher so the button is only changed on the UI
                    // thread, whichever thread raised the event.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        toggleCamera.IsEnabled = this.InstrumentController.IsCameraSwitchEnabled;
                    });
                }
            };

            Loaded += WorktableView_Loaded;
            Unloaded += WorktableView_Unloaded;
        }

        /// <summary>
        /// Invoke blocks the raising thread until CameraChanged has finished on the UI thread.
        /// </summary>
        void InstrumentController_CameraChanged(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                CameraChanged();
            });
        }

        /// <summary>
        /// Rebuilds the allowed movement rectangle on the mirrored canvas, where canvas x is -X in
        /// mm. It uses a blue outline for the top camera and a green one otherwise. It relies on
        /// worktable being set, which WorktableView_Loaded does before its first call.
        /// </summary>
        void CameraChanged()
        {
            movementRangeXY = probeRangeXYmethod.Invoke();
            if (worktable.ActiveCamera == CameraPositions.Top)
            {
                // Both corners are shifted by the same offset and keep their own coordinate
                // systems, so the range describes where the top camera can look.
                movementRangeXY = new PosRange2D(new Pos2D(movementRangeXY.Min.X + worktable.TopCameraOffset.X, movementRangeXY.Min.Y + worktable.TopCameraOffset.Y, movementRangeXY.Min.CoordinateSystem),
                    new Pos2D(movementRangeXY.Max.X + worktable.TopCameraOffset.X, movementRangeXY.Max.Y + worktable.TopCameraOffset.Y, movementRangeXY.Max.CoordinateSystem));
                // The rectangle starts at the left plate's left edge and ends at canvas x = Max.X.
                // For example, a plate 130 wide with Max.X of 20 mm gives left -130 and width 150.
                allowedMovement.Width = leftPlate.ActualWidth + movementRangeXY.Max.X.ToMillimeter();
                Canvas.SetLeft(allowedMovement, -leftPlate.ActualWidth);
                // The extra 1 in height matches the +1 in the top edge. For example, Y from -50 to
                // 50 mm gives height 101 with the top at -49.
                allowedMovement.Height = Math.Abs(movementRangeXY.Max.Y.ToMillimeter() - movementRangeXY.Min.Y.ToMillimeter()) + 1;
                Canvas.SetTop(allowedMovement, -movementRangeXY.Max.Y.ToMillimeter() + 1);
                allowedMovement.Fill = new SolidColorBrush(Colors.WhiteSmoke);
                allowedMovement.Stroke = new SolidColorBrush(Colors.Blue);
                allowedMovement.StrokeThickness = 2;

            }
            else
            {
                // Without the offset the rectangle spans exactly Min.X to Max.X mirrored. For
                // example, X from 0 to 200 mm gives left -200 and width 200.
                allowedMovement.Height =  Math.Abs(movementRangeXY.Max.Y.ToMillimeter() - movementRangeXY.Min.Y.ToMillimeter()) + 1;
                allowedMovement.Width = Math.Abs(movementRangeXY.Max.X.ToMillimeter() - movementRangeXY.Min.X.ToMillimeter());
                Canvas.SetLeft(allowedMovement, -movementRangeXY.Max.X.ToMillimeter());
                Canvas.SetTop(allowedMovement, -movementRangeXY.Max.Y.ToMillimeter() + 1);
                allowedMovement.Fill = new SolidColorBrush(Colors.WhiteSmoke);
                allowedMovement.Stroke = new SolidColorBrush(Colors.Green);
                allowedMovement.StrokeThickness = 2;
            }
        }

        /// <summary>
        /// Uses an angle of -90 and an upright arrow for a camera other than Top, and +90 with the
        /// arrow flipped through ScaleY -1 for Top. The arrow is hidden while the storyboard runs.
        /// Dispatcher.Invoke lets this be called from the controller's event thread.
        /// </summary>
        void SetAngleOfCameraAndRotate()
        {
            this.Dispatcher.Invoke(() =>
            {
                
                if (InstrumentController.ActiveCamera != CameraPositions.Top)
                {
                    animationToggleCamera.To = -90;                    
                    AnimatedScaleTransformArrow.ScaleY = 1;
                    AnimatedArrow.Visibility = Visibility.Hidden;
                    toggleCameraStoryBoard.Begin();
                    // A pool thread waits 600 ms and then marshals back, because the arrow can
                    // only be changed on the UI thread.
                    Task.Run(() =>
                    {
                        Thread.Sleep(600);
                        Dispatcher.Invoke(() =>
                        {

                            AnimatedArrow.Visibility = Visibility.Visible;
                        });
                    });
                }
                else
                {                    
                    animationToggleCamera.To = 90;                                       
                    toggleCameraStoryBoard.Begin();
                    AnimatedScaleTransformArrow.ScaleY = -1;
                    AnimatedArrow.Visibility = Visibility.Hidden;
                    toggleCameraStoryBoard.Begin();
                    Task.Run(() =>
                    {
                        Thread.Sleep(600);
                        Dispatcher.Invoke(() =>
                        {
                            AnimatedArrow.Visibility = Visibility.Visible;
                        });
                    });
                }
                
            });
        }

        /// <summary>
        /// Removes the same OnPosUpdate delegate that Loaded added, so no updates reach a view that
        /// is not shown.
        /// </summary>
        private void WorktableView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (IsSetUp)
            {
                posStream.DeleteClient(OnPosUpdate);
                IsSetUp = false;
            }
        }

        private void WorktableView_Loaded(object sender, RoutedEventArgs e)
        {
            if (!IsSetUp)
            {
                // Subscribes at the stream's own rate, so every sample it produces is delivered.
                posStream.AddClient(posStream.StreamFreq, OnPosUpdate);
                IsSetUp = true;
            }

            // The field is set before CameraChanged below reads worktable.ActiveCamera and
            // TopCameraOffset.
            worktable = DataContext as Worktable.Worktable;
            InstrumentController.CameraChanged += InstrumentController_CameraChanged;

            // Drawn directly once so the rectangle is right before any camera event arrives.
            CameraChanged();
        }

        /// <summary>
        /// Called on the stream's side. The update goes to ActionHelper.BeginDispatch at Normal
        /// priority, so the canvas is only changed through the application dispatcher.
        /// </summary>
        private void OnPosUpdate(ChoppedInfo<Pos3D> update)
        {
            ActionHelper.BeginDispatch(System.Windows.Application.Current, DispatcherPriority.Normal, () => UpdatePos(update));
        }

        /// <summary>
        /// Places the probe and top camera dots (canvas units are mm, mirrored like the allowed
        /// movement rectangle) or hides them while the position or the plates are unknown.
        /// </summary>
        private void UpdatePos(ChoppedInfo<Pos3D> update)
        {
            // Reads DataContext at update time instead of the worktable field, so it does not
            // depend on WorktableView_Loaded having run.
            var wt = DataContext as Worktable.Worktable;
            var visibility = CanShowProbePos(update, wt) ? Visibility.Visible : Visibility.Hidden;
            probePos.Visibility = visibility;
            topCameraPos.Visibility = visibility;
            if (visibility != Visibility.Visible)
                return;

            // Each dot is centred on its point. With X = 30 mm and a probe dot 6 wide the left is
            // -33; a top camera offset of 10 mm puts that dot's centre at -40.
            double x = update.Value.X.ToMillimeter(), y = update.Value.Y.ToMillimeter();
            Canvas.SetLeft(probePos, -x - probePos.Width / 2);
            Canvas.SetTop(probePos, -y - probePos.Height / 2);
            Canvas.SetLeft(topCameraPos, -(x + wt.TopCameraOffset.X.ToMillimeter()) - topCameraPos.Width / 2);
            Canvas.SetTop(topCameraPos, -(y + wt.TopCameraOffset.Y.ToMillimeter()) - topCameraPos.Height / 2);
        }

        

        /// <summary>
        /// Returns false when DataContext is not a worktable, when either plate is null, or when
        /// any of X, Y or Z converts to NaN millimetres. Z is checked even though it is not drawn.
        /// </summary>
        private bool CanShowProbePos(ChoppedInfo<Pos3D> update, Worktable.Worktable wt)
        {
            if (wt?.LeftPlate == null || wt?.RightPlate == null ||
                double.IsNaN(update.Value.X.ToMillimeter()) ||
                double.IsNaN(update.Value.Y.ToMillimeter()) ||
                double.IsNaN(update.Value.Z.ToMillimeter()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When FindPointPattern reports a pattern, the target is converted to an absolute position
        /// and the chooser is shown. Otherwise MoveCmd runs with the original args and any open
        /// chooser is closed. A plate that is not a UserPlate is passed as null.
        /// </summary>
        private void PlatePresenter_RequestPlateMove(object sender, RoutedEventArgs e)
        {
            var args = ((PlatePresenter.PlateMoveRequestArgs)e);

            if (UserPlate.FindPointPattern(args.Plate as UserPlate, args.RelativeTarget, out var pattern, out var pointPattern))
            {
                PlatePos2D platePosition = args.RelativeTarget;
                // Check if platePosition is outside the allowed range
                Pos2D absolutePosition = worktable.GetAbsolutePosition(args.Plate, platePosition);
                // The comparisons are strict, so a target on an edge is dropped without feedback.
                // For example, Min.X = 0 and a target X of 0 gives no popup.
                if (movementRangeXY.Min.X >= absolutePosition.X || movementRangeXY.Min.Y >= absolutePosition.Y ||
                    movementRangeXY.Max.X <= absolutePosition.X || movementRangeXY.Max.Y <= absolutePosition.Y)
                {
                    return;
                }
                ShowPointChooser(args.Plate, pattern, pointPattern, args.RelativeTarget);
            }
            else
            {
                MoveCmd?.Execute(args);
                ClosePointChooser();
            }
        }

        /// <summary>
        /// The view model is prepared before the old popup closes. The popup is anchored to the
        /// left or right plate presenter, or to viewbox when DataContext is not a worktable.
        /// Nothing opens when there are no point names or when CreatePopup cannot snap.
        /// </summary>
        private void ShowPointChooser(IPlate userPlate, Pattern pattern, Pattern pointPattern, PlatePos2D platePos)
        {
            if (pointChooserVM == null)
            {
                pointChooserVM = new(this, worktable, userPlate);
            }
            pointChooserVM.InitPos(userPlate, pattern, pointPattern, platePos);
            // Closing any previous popup first lets its Closed handler deselect its shape and drop
            // its subscriptions before new ones are added.
            ClosePointChooser();

            FrameworkElement target = viewbox;
            var wt = DataContext as Worktable.Worktable;
            if (wt != null)
            {
                target = userPlate == wt.LeftPlate ? leftPlate : rightPlate;
            }

            if (pointChooserVM.PointNames.Count == 0)
            {
                return;
            }

            pointChooserTool = CreatePopup(target, pattern, platePos);
            if (pointChooserTool == null)
            {
                return;
            }
            pointChooserTool.Closed += PointChooserPopup_Closed;
            // The Tag keeps the shape so PointChooserPopup_Closed can deselect it after
            // clickedShape has been cleared.
            pointChooserTool.Tag = clickedShape;
            SelectShape(clickedShape);
            clickedShape = null;

            // These subscriptions are undone in PointChooserPopup_Closed, which is the only path
            // that removes them.
            moveCmd.PropertyChanged += Cmd_PropertyChanged;
            pointChooserVM.CloseRequested += Chooser_CloseRequested;
            pointChooserTool.IsOpen = true;
        }

        /// <summary>
        /// Builds an outline from the target's edges up to the snapped pattern cell, with the
        /// chooser below it. The scale is half the ratio of viewbox width to target width; viewbox
        /// 800 and target 200 give 2. It returns null when the position cannot be snapped into the
        /// pattern.
        /// </summary>
        private Popup CreatePopup(FrameworkElement target, Pattern pattern, PlatePos2D platePos)
        {

            var scale = viewbox.ActualWidth / target.ActualWidth / 2;
            StackPanel sp = new();

            // Create arrow indicator
            if (!pattern.SnapToPointInShape(platePos, out var snapCursorPosition))
            {
                return null;
            }

            var pos = new Point(snapCursorPosition.X.ToMillimeter(), snapCursorPosition.Y.ToMillimeter());
            var arrowLeftPoint = new Point(0, pos.Y * scale);
            // The two top points mark the cell's width around the snapped X. With X = 50, a cell
            // 10 wide and scale 2 they lie at 90 and 110.
            var arrowCenterPointLeft = new Point((pos.X - (pattern.Repeatable.Size.X.ToMillimeter()) / 2) * scale, 0);
            var arrowCenterPointRight = new Point((pos.X + (pattern.Repeatable.Size.X.ToMillimeter()) / 2) * scale, 0);
            var arrowRightPoint = new Point(Math.Ceiling(target.ActualWidth * scale), pos.Y * scale);

            var streamGeom = new StreamGeometry();
            using (var ctx = streamGeom.Open())
            {
                ctx.BeginFigure(arrowLeftPoint, true /* is filled */, false /* is closed */);
                ctx.LineTo(arrowCenterPointLeft, true /* is stroked */, false /* is smooth join */);

                // This segment is not stroked, so the outline opens exactly where the cell sits.
                ctx.LineTo(arrowCenterPointRight, false /* is stroked */, false /* is smooth join */);
                ctx.LineTo(arrowRightPoint, true /* is stroked */, false /* is smooth join */);
            }

            var brush = (Brush)FindResource("ExaSelectedItem");
            var x = new Path { Data = streamGeom, Stroke = brush, StrokeThickness = 1, Fill = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)) };
            // Hit testing is off so clicks go through the outline to the elements beneath it.
            x.IsHitTestVisible = false;
            sp.Children.Add(x);


            // The top side has no border so the box joins the outline's open bottom. The chooser
            // is 2 narrower to make room for the 1-unit side borders.
            var border = new Border { BorderBrush = brush, BorderThickness = new Thickness(1, 0, 1, 1), SnapsToDevicePixels = true };
            var chooser = new PlatePointChooser(this) { DataContext = pointChooserVM, Width = Math.Floor(target.ActualWidth * scale) - 2 };
            border.Child = chooser;
            sp.Children.Add(border);

            // StaysOpen false closes the popup on an outside click, which also raises Closed.
            // VerticalOffset uses the unscaled snapped Y.
            return new Popup
            {
                Placement = PlacementMode.Bottom,
                PlacementTarget = target,
                VerticalOffset = -pos.Y,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Slide,
                StaysOpen = false,
                Child = sp
            };
        }

        private void Chooser_CloseRequested(object sender, EventArgs e)
        {
            ClosePointChooser();
        }

        /// <summary>
        /// Only sets IsOpen to false; the field is cleared and handlers are removed in
        /// PointChooserPopup_Closed.
        /// </summary>
        private void ClosePointChooser()
        {
            if (pointChooserTool != null)
            {
                pointChooserTool.IsOpen = false;
            }
        }

        /// <summary>
        /// Reverses ShowPointChooser: it unhighlights the tagged shape, forgets the popup and
        /// detaches from the command and the view model.
        /// </summary>
        private void PointChooserPopup_Closed(object sender, EventArgs e)
        {
            DeselectShape((pointChooserTool?.Tag as Shape));
            pointChooserTool = null;
            moveCmd.PropertyChanged -= Cmd_PropertyChanged;
            pointChooserVM.CloseRequested -= Chooser_CloseRequested;
        }

        /// <summary>
        /// Stores null when the mouse-up did not hit a Shape, so a stale shape is not highlighted
        /// later.
        /// </summary>
        private void PlatePresenter_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            clickedShape = null;
            clickedShape = e.OriginalSource as Shape;
        }

        /// <summary>
        /// Closes the chooser as soon as the move command leaves Idle, so it cannot be used while a
        /// move runs.
        /// </summary>
        private void Cmd_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AfmCmd.State))
            {
                if (moveCmd != null && moveCmd.State != AfmCmdStates.Idle && pointChooserTool != null)
                {
                    pointChooserTool.IsOpen = false;
                }
            }
        }

        private void zoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            IsZoomed = false;
        }

        #region INotifyPropertyChanged

        /// <summary>
        /// The attribute targets the compiler-made backing field of the event.
        /// </summary>
        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged([CallerMemberName] String name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        /// <summary>
        /// Places originCanvas in the middle of the combined plates, moved by the vector from the
        /// bottom video origin to stage coordinates. Plates 130 and 130 wide and 90 and 85 high,
        /// with a vector of (5, 3) mm, give margins of 135 left and 42 top. Nothing changes when a
        /// plate is missing.
        /// </summary>
        private void UpdateWorktableSize(Worktable.Worktable wt)
        {
            if (wt?.LeftPlate == null || wt.RightPlate == null) return;

            double wtWidth = (wt.LeftPlate.Size.X + wt.RightPlate.Size.X).ToMillimeter();
            double wtHeigth = Math.Max(wt.LeftPlate.Size.Y.ToMillimeter(), wt.RightPlate.Size.Y.ToMillimeter());

            ActionHelper.Dispatch(this, () =>
            {
                var v = wt.BottomVideoCoordinates.Origin.To(wt.StageCoordinates).ToVector2D();
                originCanvas.Margin = new Thickness(wtWidth / 2 + v.X.ToMillimeter(), wtHeigth / 2 - v.Y.ToMillimeter(), 0, 0);
            });
        }

        private void WorktableView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Moving the handler from the old worktable to the new one means only the current
            // worktable's plate changes resize the view.
            var wt = e.OldValue as Worktable.Worktable;
            if (wt != null) { wt.OnPlateChanged -= Worktable_OnPlateChanged; }

            wt = e.NewValue as Worktable.Worktable;
            if (wt != null) { wt.OnPlateChanged += Worktable_OnPlateChanged; }

            // WT changed
            UpdateWorktableSize(wt);
        }

        /// <summary>
        /// The sender is cast again, so a sender that is not a worktable leads to no change,
        /// through UpdateWorktableSize's null check.
        /// </summary>
        private void Worktable_OnPlateChanged(object sender, PlateChangedEventArgs e)
        {
            UpdateWorktableSize(sender as Worktable.Worktable);
        }

        /// <summary>
        /// Any mouse-up on the plate grid hides the preview marker.
        /// </summary>
        private void plategrid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            previewPos.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Both helpers accept null, because the popup's Tag and clickedShape may hold no shape.
        /// </summary>
        private static void DeselectShape(Shape clickedShape)
        {
            if (clickedShape != null)
            {
                UserPlatePresenter.SetIsShapeSelected(clickedShape, false);
            }
        }

        private static void SelectShape(Shape clickedShape)
        {
            if (clickedShape != null)
            {
                UserPlatePresenter.SetIsShapeSelected(clickedShape, true);
            }
        }

        /// <summary>
        /// Picks the other camera and runs ToCam on a pool thread so the UI stays responsive. The
        /// continuation re-evaluates the button whether the switch succeeded or threw.
        /// </summary>
        private void ExecuteSwitchCamera()
        {
            if (!this.InstrumentController.SupportCamSwitches)
            {
                return;
            }
            CameraPositions nextCam = this.InstrumentController.ActiveCamera == CameraPositions.Top ? CameraPositions.Bottom : CameraPositions.Top;
            Task.Run(() => this.InstrumentController.ToCam(nextCam)).ContinueWith((t) =>
            {
                EnableSwitching();
            });
        }

        /// <summary>
        /// The button is enabled only when both SupportCamSwitches and IsCameraSwitchEnabled are
        /// true. Dispatcher.Invoke lets this run from the task continuation and from event threads.
        /// </summary>
        private void EnableSwitching()
        {
            this.Dispatcher.Invoke(() =>
            {
                if (this.InstrumentController.SupportCamSwitches && this.InstrumentController.IsCameraSwitchEnabled)
                {
                    this.toggleCamera.IsEnabled = true;
                }
                else
                {
                    this.toggleCamera.IsEnabled = false;
                }
            });
        }

        private void ToggleCamera_OnClick(object sender, RoutedEventArgs e)
        {
            ExecuteSwitchCamera();
        }
    }
}
