using Telvanex.Base.Plates;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// Lowers the probe into well A1 of the 12-well plate on the right plate holder.
    /// </summary>
    public class GoToWell : ActionBase
    {
        /// <summary>
        /// Centre of well A1 on a 12-well plate (wells 27 mm apart, three rows).
        /// </summary>
        private static readonly PlatePos2D WellA1 = new PlatePos2D(Length.FromMillimeter(23.5), Length.FromMillimeter(15.8 + 2 * 27));

        public GoToWell() : base("Go To Well")
        {
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = "The probe moves into well A1 of the well plate.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsureBotAxesAreReady();
            IPlate plate = e.Worktable.RightPlate;
            if (!plate.Is12WellPlate)
            {
                throw new System.InvalidOperationException("Insert the 12-well plate on the right plate holder first.");
            }
            BotChauffeur.RetractTipToXYContentHeight(e.DeviceManager.Bot, e.Worktable, e.Worktable.GetAbsolutePosition(plate, WellA1));
            CurrentState = "The probe is in well A1.";
        }
    }
}
