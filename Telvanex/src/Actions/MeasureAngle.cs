/*
 * Measures the angle and distance between two stage positions the user picks under the camera.
 * PrepareUI checks the optics and magnification, creates the commands once and registers the move
 * command with the bot; ResetUI unregisters it and clears preview data, points, Angle and Delta.
 * Each set-point command maps the bot's latest position through the active camera's offset,
 * redraws its preview marker, and then recomputes Delta and Angle, which stay null until both
 * points exist. The transfer command hands Angle, or zero degrees, to the shared functions object.
 * Stage moves first try to switch to the top camera and report failures in CurrentState.
 */
using System;
using System.Windows;
using System.Windows.Input;
using log4net;
using Telvanex.Base.Commands;
using Telvanex.Classes;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;

namespace Telvanex.Actions
{
    public class MeasureAngle : CameraDependentAction
    {
        private readonly ILog logger;
        private FunctionsToShareBetweenComponents sharedFunctions;
        protected Worktable.Worktable worktable;
        /// <summary>
        /// Both picked points stay null until their command runs and are cleared in ResetUI;
        /// CalculateDelta, CalculateAngle and CalculateAngleWithOppositePoints return early while
        /// either is null, so Delta and Angle stay null too.
        /// </summary>
        private PreviewPoint? startPoint;
        private PreviewPoint? endPoint;
        private Vector2D? delta;
        private Angle? angle;
        private InstrumentController.InstrumentController instrumentController;

        private bool transferTo3DPrintingWorkflow = true;
        private bool transferToXYStageControl = true;
        /// <summary>
        /// Public backing field: assigning it directly skips NotifyPropertyChanged, so views only
        /// see changes made through TransferButtonVisibility.
        /// </summary>
        public Visibility transferButtonVisibility = Visibility.Collapsed;

        public MeasureAngle(FunctionsToShareBetweenComponents functionsToShareBetweenComponents)
            : base("Measure Angle", CameraPositions.Top)
        {
            ShowOkButton = false;
            this.sharedFunctions = functionsToShareBetweenComponents;
            logger = LogFactory.GetLogger(typeof(MeasureAngle));
        }

        public Pos2D? StartPoint
        {
            get { return startPoint?.Position; }
        }

        public Pos2D? EndPoint
        {
            get { return endPoint?.Position; }
        }

        public ICommand SetStartPointCmd { get; protected set; }
        public ICommand SetEndPointCmd { get; protected set; }
        public ICommand TransferAngleCmd { get; protected set; }
        public AfmCmd MoveToPointCmd { get; protected set; }


        public Vector2D? Delta
        {
            get { return delta; }
            private set
            {
                // Equals skips the notifications when the value is unchanged; Distance is raised
                // as well because it is derived from delta and has no setter of its own.
                if (Equals(delta, value))
                    return;
                delta = value;
                NotifyPropertyChanged("Delta");
                NotifyPropertyChanged("Distance");
            }
        }

        public Length? Distance
        {
            // Length of Delta, or null until both points are set.
            get { return delta?.Length; }
        }

        public Angle? Angle
        {
            get { return angle; }
            private set
            {
                if (Equals(angle, value))
                    return;
                angle = value;
                NotifyPropertyChanged("Angle");
            }
        }

        public bool TransferTo3DPrintingWorkflow
        {
            get { return transferTo3DPrintingWorkflow; }
            set
            {
                transferTo3DPrintingWorkflow = value;
                NotifyPropertyChanged("TransferTo3DPrintingWorkflow");
            }
        }

        public bool TransferToXYStageControl
        {
            get { return transferToXYStageControl; }
            set
            {
                transferToXYStageControl = value;
                NotifyPropertyChanged("TransferToXYStageControl");
            }
        }

        public Visibility TransferButtonVisibility
        {
            get { return transferButtonVisibility; }
            set
            {
                transferButtonVisibility = value;
                NotifyPropertyChanged("TransferButtonVisibility");
            }
        }


        protected override void PrepareUI(Environment env)
        {
            base.PrepareUI(env);

            // Both checks run before any command is created or registered, so a failure here
            // leaves MoveToPointCmd off the bot.
            if (!env.EnvironmentModel.DisplayManager.HasValues)
                throw new Exception("Not all optical components are connected");

            if (!env.DeviceManager.Microscope.TotalMagnification.HasValue)
                throw new Exception("Microscope magnification could not be determined");

            worktable = env.Worktable;

            // Commands are created only on the first PrepareUI; their lambdas keep the env of that
            // first call, and later calls reuse them.
            if (SetStartPointCmd == null)
            {
                SetStartPointCmd = new DelegateCmdNoParam((() =>
                {
                    SetStartPoint(env.Worktable, env.DeviceManager.Bot);
                }));
            }

            if (SetEndPointCmd == null)
            {
                SetEndPointCmd = new DelegateCmdNoParam((() =>
                {
                    SetEndPoint(env.Worktable, env.DeviceManager.Bot);
                }));
            }

            if (MoveToPointCmd == null)
            {
                // The command parameter is cast to Pos2D, so callers must pass one; the first
                // delegate does nothing.
                MoveToPointCmd = new AfmCmd((_ => { }), ((position) => PerformStageMove((Pos2D)position, env.DeviceManager.Bot, env.Worktable)));
            }
            // Registered on every PrepareUI and removed in ResetUI, so the two calls must stay
            // paired.
            env.DeviceManager.Bot.AddExternalCmd(MoveToPointCmd);

            if (TransferAngleCmd == null)
            {
                TransferAngleCmd = new DelegateCmdNoParam(TransferAngleToStageControlTool);
            }

            instrumentController = env.InstrumentController;
            
            Description = new MeasureAngleDescription { DataContext = this };
            CurrentState = string.Empty;
            PreviewTool pt = env.ToolPool.GetTool<PreviewTool>();
            pt.Show();
            // Non-development flavors hide the transfer button and show a selector tool that
            // cannot be moved; ResetUI hides the selector only under the same condition.
            if (env.EnvironmentModel.Flavor != SoftwareFlavor.Development)
            {
                TransferButtonVisibility = Visibility.Collapsed;
                SelectorTool st = env.ToolPool.GetTool<SelectorTool>();
                st.Show();
                st.SetIsMovable(false);
            }
            else
            {
                TransferButtonVisibility = Visibility.Visible;
            }
        }

        protected override void ResetUI(Environment e)
        {
            CurrentState = string.Empty;
            if (e.EnvironmentModel.Flavor != SoftwareFlavor.Development)
            {
                SelectorTool st = e.ToolPool.GetTool<SelectorTool>();
                st.Hide();
            }
            PreviewTool pt = e.ToolPool.GetTool<PreviewTool>();
            pt.Hide();
            e.DeviceManager.Bot.RemoveExternalCmd(MoveToPointCmd);
            e.Worktable.RemoveAllPreviewData();
            // The point fields are cleared directly and raise no StartPoint or EndPoint
            // notification, while Angle and Delta go through their setters and do notify.
            startPoint = null;
            endPoint = null;
            Angle = null;
            Delta = null;
        }

        /// <summary>
        /// Adds the offset of the camera the worktable reports as active to the bot's latest XY
        /// position; e.g. latest XY (1000, 500) with a top offset of (20, -10) gives a point at
        /// (1020, 490).
        /// </summary>
        protected PreviewPoint GetSelectedPoint(Worktable.Worktable worktable, Bot bot)
        {
            Pos2D laserMappedPos = worktable.ActiveCamera == CameraPositions.Top
                ? bot.LatestXYZPos.ToXY() + bot.ActiveConfiguration.TopCameraOffset
                : bot.LatestXYZPos.ToXY() + bot.ActiveConfiguration.BottomCameraOffset;
            return new PreviewPoint(laserMappedPos);
        }

        protected void TransferAngleToStageControlTool()
        {
            // An unset Angle is sent as zero degrees; with no handler attached, nothing is sent.
            sharedFunctions.ShareMeasuredAngle?.Invoke(this.Angle ?? Telvanex.Shared.Units.Angle.FromDegrees(0));
        }

        protected void SetStartPoint(Worktable.Worktable worktable, Bot bot)
        {
            CurrentState = string.Empty;
            // The old marker and all preview lines are removed before the new marker is added;
            // CalculateDelta draws the line again only once both points exist.
            worktable.RemovePreviewData(startPoint);
            worktable.RemovePreviewLines();
            startPoint = GetSelectedPoint(worktable, bot);
            worktable.AddPreviewData(startPoint);
            NotifyPropertyChanged("StartPoint");
            // CalculateDelta and CalculateAngle both read the point fields rather than each
            // other's results; only CalculateDelta adds the preview line.
            CalculateDelta(worktable);
            CalculateAngle();
        }

        protected void SetEndPoint(Worktable.Worktable worktable, Bot bot)
        {
            CurrentState = string.Empty;
            worktable.RemovePreviewData(endPoint);
            worktable.RemovePreviewLines();
            endPoint = GetSelectedPoint(worktable, bot);
            worktable.AddPreviewData(endPoint);
            NotifyPropertyChanged("EndPoint");
            CalculateDelta(worktable);
            CalculateAngle();
        }

        protected void CalculateDelta(Worktable.Worktable worktable)
        {
            if (startPoint == null || endPoint == null)
                return;

            // Displacement from start to end; e.g. start (0, 0) and end (100, 10) give (100, 10).
            Delta = endPoint.Position.ToVector2D() - startPoint.Position.ToVector2D();

            worktable.AddPreviewLine(startPoint, endPoint);
        }

        /// <summary>
        /// The larger of |dx| and |dy| picks the reference axis, so the result stays within ±45° of
        /// it and does not depend on which point was picked first. E.g. start (0, 0), end (100,
        /// 10): |dx| wins and Atan2(10, 100) ≈ 5.71°; the same points picked in reverse go through
        /// CalculateAngleWithOppositePoints and also give 5.71°. Ties go to the vertical branch,
        /// and two equal points yield 0.
        /// </summary>
        protected void CalculateAngle()
        {
            if (startPoint == null || endPoint == null)
                return;

            double dx = endPoint.Position.X.ToMicrometer() - startPoint.Position.X.ToMicrometer();
            double dy = endPoint.Position.Y.ToMicrometer() - startPoint.Position.Y.ToMicrometer();
            if (Math.Abs(dx) > Math.Abs(dy))
            {
                // A start point to the right of the end would put Atan2 near ±180°, so the
                // reversed deltas are used instead.
                if (startPoint.Position.X.ToMicrometer() > endPoint.Position.X.ToMicrometer())
                {
                    CalculateAngleWithOppositePoints();
                    return;
                }

                Angle = Telvanex.Shared.Units.Angle.FromRadians(Math.Atan2(dy, dx));
            }
            else
            {
                // Same reversal for the vertical axis when the start has the larger Y.
                if (startPoint.Position.Y.ToMicrometer() > endPoint.Position.Y.ToMicrometer())
                {
                    CalculateAngleWithOppositePoints();
                    return;
                }

                // Negated Atan2(dx, dy) measures the tilt from the Y axis; e.g. start (0, 0), end
                // (10, 100) gives about -5.71°.
                Angle = Telvanex.Shared.Units.Angle.FromRadians(-Math.Atan2(dx, dy));
            }
        }

        /// <summary>
        /// Uses start minus end, which equals swapping the points, so the dominant delta is
        /// positive when called from CalculateAngle; e.g. start (100, 10), end (0, 0) gives dx 100,
        /// dy 10 and 5.71°.
        /// </summary>
        protected void CalculateAngleWithOppositePoints()
        {
            if (startPoint == null || endPoint == null)
                return;

            double dx = startPoint.Position.X.ToMicrometer() - endPoint.Position.X.ToMicrometer();
            double dy = startPoint.Position.Y.ToMicrometer() - endPoint.Position.Y.ToMicrometer();

            Angle = Math.Abs(dx) > Math.Abs(dy) ? Telvanex.Shared.Units.Angle.FromRadians(Math.Atan2(dy, dx)) : Telvanex.Shared.Units.Angle.FromRadians(-Math.Atan2(dx, dy));
        }

        /// <summary>
        /// Failures are logged and shown in CurrentState but not rethrown, so callers go on with
        /// their move.
        /// </summary>
        protected void SwitchToTopCamera()
        {
            try
            {
                if (instrumentController.ActiveCamera == CameraPositions.Bottom)
                {
                    instrumentController.ToCam(CameraPositions.Top);
                }
            }
            catch (Exception e)
            {
                logger.Error("We could not switch to the top camera", e);
                CurrentState = $"We could not switch to the top camera";
            }
        }

        /// <summary>
        /// Clears CurrentState, tries the top camera, then hands the point to
        /// BotChauffeur.CurrentCamToXY with cantilever retraction requested; a move failure
        /// replaces any camera message in CurrentState. Always returns null.
        /// </summary>
        protected IResult? PerformStageMove(Pos2D point, IStageController stageController, Worktable.Worktable worktable)
        {
            CurrentState = string.Empty;
            SwitchToTopCamera();
            try
            {
                BotChauffeur.CurrentCamToXY(stageController, worktable, point, RetractCantileverOptions.Retract,
                    MoveToPointCmd);
            }
            catch (Exception ex)
            {
                logger.Error("Cannot move to selected position", ex);
                CurrentState =
                    $"The selected position is not reachable with the currently active camera. Please select another position.";
            }

            return null;
        }
    }
}
