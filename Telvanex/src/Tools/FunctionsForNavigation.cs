/*
 * Moves the stage on behalf of navigation requests, such as plate positions, loading ports or
 * absolute camera positions, and can lock the Y axis after a move. Three commands are created and
 * registered with the stage controller at construction. The move command routes its parameter by
 * type to the matching move. Each move holds the stage lock for moveCmd while it runs. The allowed
 * XY range is recomputed whenever the camera changes and is shifted by the top camera offset when
 * the top camera is active. Range checks and camera choice both read the worktable's current
 * active camera.
 */
using Telvanex.Base.Plates;
using Telvanex.Devices;
using static Telvanex.Devices.Bot;
using static Telvanex.Devices.LockManager;
using Telvanex.InstrumentController;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.StatusManager;
using Telvanex.Worktable;
using static Telvanex.Controls.PlatePresenter;

namespace Telvanex.Tools
{
    public class FunctionsForNavigation
    {
        private readonly IStageController stageController;
        private readonly Worktable.Worktable worktable;
        private AfmCmd moveCmd;
        /// <summary>
        /// Filled only by the CameraChanged handler; with the top camera active it is in camera
        /// coordinates rather than stage coordinates.
        /// </summary>
        private PosRange2D movementRangeXY;
        private InstrumentController.InstrumentController InstrumentController;
        protected ILockControl botLock;
        protected bool yAxisDisabled;
        /// <summary>
        /// When set, Move disables the Y axis after reaching its position.
        /// </summary>
        protected bool disableYAxis;

        internal AfmCmd MoveAndDisableStageCmd;
        internal AfmCmd EnableStageCmd;

        internal FunctionsForNavigation(IStageController stageController, Worktable.Worktable worktable, InstrumentController.InstrumentController instrumentController)
        {
            this.stageController = stageController;
            this.worktable = worktable;
            this.InstrumentController = instrumentController;
            this.InstrumentController.CameraChanged += InstrumentController_CameraChanged;

            InitializeCmds();
        }

        public void DisableMoveCommand()
        {
            moveCmd.SetState(AfmCmdStates.Disabled);
        }

        public void EnableMoveCommand()
        {
            moveCmd.SetState(AfmCmdStates.Idle);
        }

        /// <summary>
        /// Chooses the path that disables the Y axis when the disableYAxis flag is set.
        /// </summary>
        protected void Move(SpecialXYPositions pos)
        {
            if (disableYAxis)
            {
                MoveAndDisableYAxis(pos);
                return;
            }

            MoveWithoutDisable(pos);
        }

        /// <summary>
        /// Fully retracts Z before the XY move; any failure is shown and logged rather than thrown
        /// to the caller.
        /// </summary>
        private void MoveWithoutDisable(SpecialXYPositions pos)
        {
            try
            {
                stageController.MoveZ(SpecialZPositions.FullyRetracted);
                stageController.MoveXY(pos);
            }
            catch (System.Exception e)
            {
                StatusManagerVM.ShowAndLog(e, ErrorSeverityLevels.Error);
            }
        }

        /// <summary>
        /// The Y axis is disabled only after both moves succeed; if a move throws, Y stays enabled.
        /// </summary>
        private void MoveAndDisableYAxis(SpecialXYPositions pos)
        {
            try
            {
                stageController.MoveZ(SpecialZPositions.FullyRetracted);
                stageController.MoveXY(pos);
                DisableYAxis();
            }
            catch (System.Exception e)
            {
                StatusManagerVM.ShowAndLog(e, ErrorSeverityLevels.Error);
            }
        }

        /// <summary>
        /// yAxisDisabled tracks the state, so the controller is called only on a change; repeated
        /// calls do nothing.
        /// </summary>
        protected void DisableYAxis()
        {
            if (!yAxisDisabled)
            {
                stageController.DisableY();
            }
            yAxisDisabled = true;
        }

        protected void EnableYAxis()
        {
            if (yAxisDisabled)
            {
                stageController.EnableY();
            }
            yAxisDisabled = false;
        }

        internal AfmCmd GetMoveCommand()
        {
            return moveCmd;
        }

        /// <summary>
        /// Registers all three commands with the stage controller. MoveAndDisableStageCmd casts its
        /// parameter, so anything other than a SpecialXYPositions throws, while EnableStageCmd
        /// ignores its parameter.
        /// </summary>
        private void InitializeCmds()
        {
            moveCmd = new AfmCmd(null, pos =>
            {
                MoveToPos(pos);
                return null;
            });
            stageController.AddExternalCmd(moveCmd);

            MoveAndDisableStageCmd = new AfmCmd(null, pos =>
            {
                MoveAndDisableYAxis((SpecialXYPositions)pos);
                return null;
            });
            stageController.AddExternalCmd(MoveAndDisableStageCmd);

            EnableStageCmd = new AfmCmd(null, _ =>
            {
                EnableYAxis();
                return null;
            });
            stageController.AddExternalCmd(EnableStageCmd);
        }

        /// <summary>
        /// Routes the parameter by runtime type; a parameter of any other type does nothing. The
        /// Pos2D branch uses inclusive range bounds and moves only when the top camera is active.
        /// </summary>
        public void MoveToPos(object param)
        {
            if (param is PlateMoveRequestArgs args)
            {
                PerformTipOrCamMove(args.Plate, args.RelativeTarget, args.SnapIntoSampleArea);
            }

            if (param is SpecialXYPositions port)
            {
                PerformToPortMove(port);
            }

            if (param is Pos2D)
            {
                var position = (Pos2D)param;
                using (stageController.Lock(moveCmd))
                {
                    if (movementRangeXY.Min.X <= position.X && movementRangeXY.Min.Y <= position.Y && movementRangeXY.Max.X >= position.X && movementRangeXY.Max.Y >= position.Y && worktable.ActiveCamera == CameraPositions.Top)
                    {
                        BotChauffeur.ToTravelHeight(stageController, worktable);
                        BotChauffeur.CamToXY(stageController, worktable, worktable.ActiveCamera, position);
                    }
                }
            }
        }

        /// <summary>
        /// Example: a stage range of X 0..100 with a top camera offset X of 5 becomes 5..105, so
        /// camera targets can be checked directly.
        /// </summary>
        private void InstrumentController_CameraChanged(object sender, System.EventArgs e)
        {
            movementRangeXY = stageController.GetXYRange();
            if (worktable.ActiveCamera == CameraPositions.Top)
            {
                movementRangeXY = new PosRange2D(
                    new Pos2D(movementRangeXY.Min.X + worktable.TopCameraOffset.X, movementRangeXY.Min.Y + worktable.TopCameraOffset.Y, movementRangeXY.Min.CoordinateSystem),
                    new Pos2D(movementRangeXY.Max.X + worktable.TopCameraOffset.X, movementRangeXY.Max.Y + worktable.TopCameraOffset.Y, movementRangeXY.Max.CoordinateSystem));
            }
        }

        /// <summary>
        /// Optionally snaps the plate offset into the sample area by ref, then converts it to an
        /// absolute target and drops targets outside the sample area or the exclusive range bounds.
        /// The top camera goes to travel height first; otherwise the tip is retracted to content
        /// height, with a separate routine for 12-well plates.
        /// </summary>
        private void PerformTipOrCamMove(IPlate plate, PlatePos2D plateOffset, bool snapIntoSampleArea)
        {
            if (snapIntoSampleArea)
            {
                worktable.SnapIntoSampleArea(plate, ref plateOffset);
            }
            var target = worktable.GetAbsolutePosition(plate, plateOffset);
            if (!worktable.IsStagePosInSampleArea(target))
                return;

            using (stageController.Lock(moveCmd))
            {
                if (movementRangeXY.Min.X < target.X && movementRangeXY.Min.Y < target.Y && movementRangeXY.Max.X > target.X && movementRangeXY.Max.Y > target.Y)
                {
                    if (worktable.ActiveCamera == CameraPositions.Top)
                    {
                        BotChauffeur.ToTravelHeight(stageController, worktable);
                        BotChauffeur.CamToXY(stageController, worktable, worktable.ActiveCamera, target);
                    }
                    else
                    {
                        if (plate.Is12WellPlate)
                        {
                            BotChauffeur.RetractTipToXYContentHeightWithoutUsingProbeCoordinates(stageController, worktable, target);
                        }
                        else
                        {
                            BotChauffeur.RetractTipToXYContentHeight(stageController, worktable, target);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only acts with the top camera. It subtracts the offset that CameraChanged added, turning
        /// a camera position into a stage position; for example, target X 55 with offset 5 moves
        /// the stage to 50.
        /// </summary>
        internal void GoToTravelHeightAndMove(Pos2D absPos)
        {
            if (worktable.ActiveCamera == CameraPositions.Top)
            {
                using (stageController.Lock(moveCmd))
                {
                    if (movementRangeXY.Min.X < absPos.X && movementRangeXY.Min.Y < absPos.Y && movementRangeXY.Max.X > absPos.X && movementRangeXY.Max.Y > absPos.Y)
                    {
                        BotChauffeur.ToTravelHeight(stageController, worktable);
                        BotChauffeur.StageToXY(stageController, worktable, new Pos2D(absPos.X - worktable.TopCameraOffset.X, absPos.Y - worktable.TopCameraOffset.Y, worktable.StageCoordinates));
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Move, this has no error handling, so failures reach the caller; Z goes to travel
        /// height before the XY move.
        /// </summary>
        public void PerformToPortMove(SpecialXYPositions port)
        {
            using (stageController.Lock(moveCmd))
            {
                stageController.MoveZ(SpecialZPositions.TravelHeight);
                stageController.MoveXY(port);
            }
        }

        /// <summary>
        /// True when the current stage X is less than or equal to the right loading port's X.
        /// </summary>
        public bool IsAtRightPort(Bot bot)
        {
            Pos2D pos = SpecialXYPositions.RightLoadingPort.GetAbsPos(bot.GetXYRange(), bot.CoordinateSystem);
            Pos3D currentStagePos = bot.GetCurrentStagePos();
            return currentStagePos.X <= pos.X;
        }
    }
}
