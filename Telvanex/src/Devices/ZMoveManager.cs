/*
 * Keeps the worktable and stage controller passed in at construction; for the Z axis its one
 * method reads the stage's current Z position in millimetres.
 */
using static Telvanex.Drivers.BotDriver;

namespace Telvanex.Devices
{
    public class ZMoveManager
    {
        Telvanex.Worktable.Worktable Worktable;
        IStageController StageController;

        public ZMoveManager(Telvanex.Worktable.Worktable worktable, IStageController stageController)
        {
            Worktable = worktable;
            StageController = stageController;
        }

        private void BeginSetPositionInSteps(Base.Plates.IPlate plate, Base.Plates.PlatePos2D plateOffset, StageAxes axis, double position, double speed)
        { 
            if (axis == StageAxes.Z)
            {
                double zPos = StageController.GetCurrentStagePos().Z.ToMillimeter();

            }
        }


    }
}
