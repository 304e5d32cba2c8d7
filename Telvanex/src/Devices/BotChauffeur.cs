using Telvanex.Base.Plates;
using Telvanex.Settings;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using System;
using System.Threading;

namespace Telvanex.Devices
{
    public static class BotChauffeur
    {
        private const double DEFAULT_SLOW_SPEED = 0.4;
        private const double MIN_SLOW_SPEED = 0.001;
        #region Lifting(Z only)

        /// <summary>
        ///   Retracts the Cantilever fully by moving it to its highest Z position. Only of use when the holder is equipped with a cantilever.
        /// </summary>
        public static void FullyRetract(IStageController sc, CancellationToken? ct = null)
        {
            sc.MoveZ(Bot.SpecialZPositions.FullyRetracted, ct);
        }

        /// <summary>
        ///   Moves the Cantilever the maximum travel height for the plate or plates. Only of use when the holder is equipped with a cantilever.
        /// </summary>
        public static Length ToTravelHeight(IStageController sc, Worktable.Worktable wt, CancellationToken? ct = null)
        {
            // Absolute height above the plate holder level, independent of which plate is below.
            var newZPos = wt.PlateHolderLevel + wt.MaxTravelHeight;

            sc.MoveZ(newZPos, ct);

            return newZPos;
        }

        /// <summary>
        ///   Adds a offset on the current Z position.
        /// </summary>
        public static Length AddSafetyRetractDistanceToCurrentZ(IStageController sc, QuantifiedValueLength safetyRetractDistance, CancellationToken? ct = null)
        {
            // Relative to the current Z, so repeated calls keep adding the distance. Uses
            // MoveZDirectly rather than MoveZ.
            var targetHeight = sc.GetCurrentZ() + safetyRetractDistance.QuantifiedValue;

            sc.MoveZDirectly(targetHeight, ct);

            return targetHeight;
        }

        /// <summary>
        ///   Adds a offset on the current Z position.
        /// </summary>
        public static Length AddSafetyRetractDistanceToCurrentZ(IStageController sc, Length safetyRetractDistance, CancellationToken? ct = null)
        {
            var targetHeight = sc.GetCurrentZ() + safetyRetractDistance;

            sc.MoveZDirectly(targetHeight, ct);

            return targetHeight;
        }

        /// <summary>
        ///   Moves the Cantilever to the highest point on the plate under the current tip position. Only of use when the holder is equipped with a cantilever.
        /// </summary>
        public static Length ToContentHeight(IStageController sc, Worktable.Worktable wt, CancellationToken? ct = null)
        {
            var newZPos = GetCurrentContentHeight(sc, wt);

            sc.MoveZ(newZPos, ct);

            return newZPos;
        }

    

        /// <summary>
        ///   Moves the Cantilever to the highest point on the plate under the current tip position. Only of use when the holder is equipped with a cantilever.
        /// </summary>
        public static Length ToContentHeightIfHigher(IStageController sc, Worktable.Worktable wt, CancellationToken? ct = null)
        {
            var newZPos = GetCurrentContentHeight(sc, wt);
            var currentZPosition = sc.GetCurrentZ();

            // A larger Z counts as higher, so this only moves when the tip sits above the content
            // height. Otherwise the current Z is returned and no motion happens.
            if (currentZPosition > newZPos)
            {
                return ToContentHeight(sc, wt, ct);
            }
            else
            {
                return currentZPosition;
            }
        }

        /// <summary>
        ///   Returns the Z Position of the content height (plates height + plate holder level + printed structure if present)
        /// </summary>
        public static Length GetCurrentContentHeight(IStageController sc, Worktable.Worktable wt)
        {
            // Throws InvalidOperationException when the probe is over no plate, so any caller
            // moving to content height also fails there.
            var pos = wt.GetCurrentPositionBelow(wt.ProbeCoordinates, sc).ToXY();
            var plate = wt.GetPlateFromPos(pos, out var platePos);

            if (plate == null)
            {
                throw new InvalidOperationException("No plate under current position");
            }

            // map to z value of highest plate
            return plate.GetHeightFromPos(platePos) + plate.ContentOffset + wt.PlateHolderLevel + wt.SrcPathAndHeightOfHighestPrintedStructure.Item2;
        }

        #endregion

        #region Horizontal Movement

        /// <summary>
        ///   XY Position of the stage
        /// </summary>
        public static Pos2D StageToXY(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            // Returns the target converted to stage coordinates, which is the position that was
            // actually commanded.
            var stageTarget = pos.To(wt.StageCoordinates);
            sc.MoveXY(stageTarget, ct);
            return stageTarget;
        }


        /// <summary>
        ///   XY Position of the stage
        /// </summary>
        public static Pos2D StageToXY(IStageController sc, Worktable.Worktable wt, Pos2D pos, AfmCmd lockCmd, CancellationToken? ct = null)
        {
            // The lock is held for the whole move and released on return or exception.
            using (sc.Lock(lockCmd))
            {
                return StageToXY(sc, wt, pos, ct);
            }
        }


        public static Pos2D StageToXYSlow(IStageController sc, Worktable.Worktable wt, DisplayManager displayManager, Pos2D pos, CancellationToken? ct = null)
        {
            var stageTarget = pos.To(wt.StageCoordinates);

            Velocity slowCalculated = CalculateSlowVelocity(displayManager);

            sc.MoveXY(stageTarget, slowCalculated, ct);

            return stageTarget;
        }

        public static Pos2D StageToXYSameWell(IStageController sc, Worktable.Worktable wt, Pos2D pos, AfmCmd lockCmd, CancellationToken? ct = null)
        {
            // Checked before the lock is taken, so a rejected target neither locks nor moves.
            if (!wt.IsTipInSameAreaAs(sc, pos))
            {
                throw new InvalidOperationException("Points are not in same well");
            }

            using (sc.Lock(lockCmd))
            {
                return StageToXY(sc, wt, pos, ct);
            }
        }


        /// <summary>
        ///   XY Position of the Cantilever tip
        /// </summary>
        public static Pos2D TipToXY(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            return StageToXY(sc, wt, AdjustPositionToTip(wt, pos), ct);
        }

        /// <summary>
        ///   XY Position of the Cantilever tip
        ///   using bottom camera coordinates
        /// </summary>
        public static Pos2D TipToXYUsingBottomCameraPosition(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            return StageToXY(sc, wt, AdjustPositionToBottomCamera(wt, pos), ct);
        }

        public static Pos2D TipToXYUsingTopCameraPosition(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            return StageToXY(sc, wt, AdjustPositionToTopCamera(wt, pos), ct);
        }

        public static Pos2D TipToXYSlow(IStageController sc, Worktable.Worktable wt, DisplayManager displayManager, Pos2D pos, CancellationToken? ct = null)
        {
            return StageToXYSlow(sc, wt, displayManager, AdjustPositionToTip(wt, pos), ct);
        }

        /// <summary>
        ///   XY Position of the current or given camera. Retracts the Cantilever if demanded.
        /// </summary>
        public static Pos2D CamToXY(IStageController sc, Worktable.Worktable wt, CameraPositions cameraPos, Pos2D pos, RetractCantileverOptions retractOption = RetractCantileverOptions.Keep, CancellationToken? ct = null)
        {
            // Retracts fully to the special Z position, unlike CurrentCamToXY, which only goes to
            // travel height.
            if (retractOption == RetractCantileverOptions.Retract)
            {
                FullyRetract(sc, ct);
            }

            switch (cameraPos)
            {
                case CameraPositions.Bottom:
                    return StageToXY(sc, wt, AdjustPositionToBottomCamera(wt, pos), ct);

                case CameraPositions.Top:
                    return StageToXY(sc, wt, AdjustPositionToTopCamera(wt, pos), ct);

                default:
                    // Only the bottom and top cameras are handled here; any other value throws
                    // before the stage moves.
                    throw new ArgumentOutOfRangeException("cameraPos");
            }
        }

        /// <summary>
        ///   XY Position of the current camera. Can retract the Cantilever if demanded.
        /// </summary>
        public static Pos2D CurrentCamToXY(IStageController sc, Worktable.Worktable wt, Pos2D pos, RetractCantileverOptions retractOption, AfmCmd lockCmd, CancellationToken? ct = null)
        {
            // Rises only to travel height, not the fully retracted position.
            if (retractOption == RetractCantileverOptions.Retract)
            {
                ToTravelHeight(sc, wt, ct);
            }

            return StageToXY(sc, wt, AdjustPositionToCamera(wt, pos), lockCmd, ct);
        }

        /// <summary>
        ///   XY Position of the current camera if the target is in the same Well. Throws an InvalidOperationException if not.
        /// </summary>
        public static Pos2D CurrentCamToXYSameWell(IStageController sc, Worktable.Worktable wt, Pos2D pos, AfmCmd lockCmd, CancellationToken? ct = null)
        {
            return StageToXYSameWell(sc, wt, AdjustPositionToCamera(wt, pos), lockCmd, ct);
        }

        /// <summary>
        ///   XY Position of the current tip or camera, depending on which camera is currently active. Retracts the Cantilever if the tip is active.
        /// </summary>
        public static Pos2D MoveTipOrCam(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            // The top camera path lifts to travel height first. Any other camera moves the tip
            // through RetractTipToXYContentHeight. The cancellation token is passed on in
            // either branch.
            if (wt.ActiveCamera == CameraPositions.Top)
            {
                ToTravelHeight(sc, wt, ct);
                return CamToXY(sc, wt, wt.ActiveCamera, pos, RetractCantileverOptions.Keep, ct);
            }
            else
            {
                return RetractTipToXYContentHeight(sc, wt, pos, ct);
            }
        }

        /// <summary>
        ///   Retract the Cantilever, move the tip to position and extend the Cantilever at the height of the highest plate there is directly below the position.
        /// </summary>
        public static Pos2D RetractTipToXYContentHeight(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            // Rises to the travel height before the XY move so the tip clears both the start and
            // target plates. The start is where the probe currently sits.
            MoveToTravelHeightBetweenPoints(sc, wt, wt.GetCurrentPositionBelow(wt.ProbeCoordinates, sc).ToXY(), pos, ct);

            var result = TipToXY(sc, wt, pos, ct);

            // Lowers only after the XY move, so the content height is read at the new position.
            ToContentHeight(sc, wt, ct);

            return result;
        }

        public static Pos2D RetractTipToXYContentHeightWithoutUsingProbeCoordinates(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            // Same sequence as RetractTipToXYContentHeight, but every position is taken from the
            // bottom camera coordinates instead of the probe.
            MoveToTravelHeightBetweenPoints(sc, wt, wt.GetCurrentPositionBelow(wt.BottomCamCoordinates, sc).ToXY(), pos, ct);

            var result = TipToXYUsingBottomCameraPosition(sc, wt, pos, ct);

            ToContentHeightBottomCameraCoordinates(sc, wt, ct);

            return result;
        }

        public static Length ToContentHeightBottomCameraCoordinates(IStageController sc, Worktable.Worktable wt, CancellationToken? ct = null)
        {
            var newZPos = GetCurrentContentHeightByUsingBottomCamCoordinates(sc, wt);

            sc.MoveZ(newZPos, ct);

            return newZPos;
        }

        private static Length GetCurrentContentHeightByUsingBottomCamCoordinates(IStageController sc, Worktable.Worktable wt)
        {
            var pos = wt.GetCurrentPositionBelow(wt.BottomCamCoordinates, sc).ToXY();
            var plate = wt.GetPlateFromPos(pos, out var platePos);

            if (plate == null)
            {
                throw new InvalidOperationException("No plate under current position");
            }

            // map to z value of highest plate
            return plate.GetHeightFromPos(platePos) + plate.ContentOffset + wt.PlateHolderLevel + wt.SrcPathAndHeightOfHighestPrintedStructure.Item2;
        }


        /// <summary>
        ///   Retract the stage, move the tip to position and extend the stage at the height of the highest plate there is directly below the position.
        ///   Only of use with the holder's Z-Stage implementation.
        /// </summary>
        public static Pos2D RetractStageToXYContentHeight(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            // Same sequence as RetractTipToXYContentHeight, but the stage is positioned directly
            // instead of through the tip offset.
            MoveToTravelHeightBetweenPoints(sc, wt, wt.GetCurrentPositionBelow(wt.ProbeCoordinates, sc).ToXY(), pos, ct);

            var result = StageToXY(sc, wt, pos, ct);

            ToContentHeight(sc, wt, ct);

            return result;
        }

        private static Length MoveToTravelHeightBetweenPoints(IStageController sc, Worktable.Worktable wt, Pos2D startPos, Pos2D targetPos, CancellationToken? ct = null)
        {
            var z = GetTravelHeightBetweenPoints(wt, startPos, targetPos);
            var newZPos = wt.PlateHolderLevel + z;

            sc.MoveZ(newZPos, ct);

            return newZPos;
        }

        private static Length GetTravelHeightBetweenPoints(Worktable.Worktable wt, Pos2D startPos, Pos2D targetPos)
        {
            var plateStart = wt.GetPlateFromPos(startPos, out var _);
            var plateTarget = wt.GetPlateFromPos(targetPos, out var _);

            // A target outside every plate cannot be given a safe height, so the move is refused
            // before any motion.
            if (plateTarget == null)
            {
                throw new ArgumentException("No plate under target position", "targetPos");
            }

            // When nothing is under the start, only the target plate sets the travel height.
            if (plateStart == null)
            {
                return plateTarget.TravelHeight;
            }
            else
            {
                // Takes the larger travel height of the two plates so the move clears the taller
                // plate at both ends.
                return (plateTarget.TravelHeight > plateStart.TravelHeight) ? plateTarget.TravelHeight : plateStart.TravelHeight;
            }
        }

        /// <summary>
        ///   Retract the Cantilever and send the Tip directly to the given position. Can not be used if no cantilever is present in the holder width the current procedure uses.
        /// </summary>
        public static Pos2D FullyRetractTipToXY(IStageController sc, Worktable.Worktable wt, Pos2D pos, CancellationToken? ct = null)
        {
            // Retracts before moving so XY travel cannot drag the cantilever across plates.
            FullyRetract(sc, ct);

            return TipToXY(sc, wt, pos, ct);
        }


        #endregion Horizontal Movement

        #region Helper
        /// <summary>
        /// Converts the point into the active camera's frame, then treats those numbers as stage
        /// coordinates. This places the stage so the camera lands on the point.
        /// </summary>
        private static Pos2D AdjustPositionToCamera(Worktable.Worktable wt, Pos2D pos)
        {
            var camPos = pos.To(wt.ActiveCameraCoordinates);
            return new Pos2D(camPos.X, camPos.Y, wt.StageCoordinates);
        }

        internal static Pos2D AdjustPositionToTopCamera(Worktable.Worktable wt, Pos2D pos)
        {
            var camPos = pos.To(wt.TopCamCoordinates);
            return new Pos2D(camPos.X, camPos.Y, wt.StageCoordinates);
        }

        internal static Pos2D AdjustPositionToBottomCamera(Worktable.Worktable wt, Pos2D pos)
        {
            var camPos = pos.To(wt.BottomCamCoordinates);
            return new Pos2D(camPos.X, camPos.Y, wt.StageCoordinates);
        }

        public static Pos2D AdjustPositionToTip(Worktable.Worktable wt, Pos2D point)
        {
            var tipPos = point.To(wt.ProbeCoordinates);
            return new Pos2D(tipPos.X, tipPos.Y, wt.StageCoordinates);
        }

        private static Velocity CalculateSlowVelocity(DisplayManager displayManager)
        {
            // With no display values the slow speed stays at DEFAULT_SLOW_SPEED, 0.4 mm per unit
            // time.
            Velocity slowCalculated = Velocity.FromDistance(Length.FromMillimeter(DEFAULT_SLOW_SPEED));

            if (displayManager != null && displayManager.HasValues)
            {
                // Speed scales with the visible area: a 30 x 40 mm view has a diagonal of 50 mm,
                // so the speed is 10 mm per unit time. The result is then clamped to between
                // MIN_SLOW_SPEED and 40 mm.
                Length ratio = new Vector2D(displayManager.VisibleAreaWidth, displayManager.VisibleAreaHeight).Length / 5;
                const double MAX_VALUE = 40;

                // Clamping for speed limit to not swing the stage out
                if (ratio.ToMillimeter() > MAX_VALUE)
                {
                    ratio = Length.FromMillimeter(MAX_VALUE);
                }

                // The lower clamp keeps a tiny or zero visible area from producing a zero speed.
                if (ratio.ToMillimeter() < MIN_SLOW_SPEED)
                {
                    ratio = Length.FromMillimeter(MIN_SLOW_SPEED);
                }

                slowCalculated = Velocity.FromDistance(ratio);
            }
            return slowCalculated;
        }
        #endregion
    }
}
