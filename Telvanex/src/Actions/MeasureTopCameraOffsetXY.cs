/*
 * Calibrates the top camera XY offset on top of the StageCalibrationXY workflow. PrepareUI builds
 * a coordinate system translated from the stage coordinates. GetCalibrationCoordinates hands that
 * system to the base class, so it is null until PrepareUI has run. GetRefPos offers the active
 * point sequence as reference positions. After confirmation, ApplyNewValues stores the measured
 * correction totals as the new offset.
 */
using System.Collections.Generic;
using System.Linq;
using Telvanex.Settings;
using Telvanex.Shared.Units;
using Telvanex.Worktable;

namespace Telvanex.Actions
{
    public class MeasureTopCameraOffsetXY : StageCalibrationXY
    {
        private CoordinateSystem calibrationCoordinates;

        public MeasureTopCameraOffsetXY() : base("Measure Top Camera Offset", CameraPositions.Top)
        {
        }

        protected override void PrepareUI(Environment env)
        {
            var existingOffset = env.DeviceManager.Settings.BotSettings.TopCameraOffset;
            // The stored offset is reused only when both its X and its Y differ from the stage
            // origin. If either one matches, the translation falls back to (-152 mm, -3 mm).
            var useExistingReference = existingOffset.X != env.Worktable.StageCoordinates.Origin.X && existingOffset.Y != env.Worktable.StageCoordinates.Origin.Y;
            calibrationCoordinates = env.Worktable.StageCoordinates.AddTranslatedChild(useExistingReference ? existingOffset : new Vector2D(Length.FromMillimeter(-152), Length.FromMillimeter(-3)));

            base.PrepareUI(env);
        }

        protected override void ApplyNewValues(Environment e)
        {
            var newOffset = new Vector2D(this.ScDescription.TotalCorrectionX, this.ScDescription.TotalCorrectionY);

            // Only the answer "Yes" changes anything. The new offset then goes to both the
            // settings and the worktable.
            var response = AskUser("Yes", "No", $"Do you want to apply the new offset of {newOffset}? The currently active offset is {e.DeviceManager.Settings.BotSettings.TopCameraOffset}.");
            if (response == "Yes")
            {
                e.DeviceManager.Settings.BotSettings.TopCameraOffset = newOffset;
                e.Worktable.SetTopCameraOffset(newOffset);

                AskUser("Please restart the software to apply the new offset.");
            }
        }

        protected override CoordinateSystem GetCalibrationCoordinates(Worktable.Worktable worktable)
        {
            return this.calibrationCoordinates;
        }

        /// <summary>
        /// Each point of the active sequence becomes one reference position, all with the same
        /// label.
        /// </summary>
        protected override IEnumerable<StageCalibrationXYDescription.ReferencePositions> GetRefPos(Worktable.Worktable worktable)
        {
            return worktable.ActivePointSequence.GetAllPoints()
                .Select((wp, i) => new StageCalibrationXYDescription.ReferencePositions("Reference Position", wp.Position));
        }
    }
}
