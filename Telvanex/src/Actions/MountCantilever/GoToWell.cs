using Telvanex.Base.Plates;
using Telvanex.Devices;
using System.Linq;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// Lowers the probe into well A1 of the 12-well plate on the right plate holder.
    /// </summary>
    public class GoToWell : ActionBase
    {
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
            // Well A1 as the installed plate names it: the left well of its top row.
            var wellA1 = ((IWashPlate)plate).WashWellSet.First(w => w.UIName == "A1").WashPosition;
            BotChauffeur.RetractTipToXYContentHeight(e.DeviceManager.Bot, e.Worktable, e.Worktable.GetAbsolutePosition(plate, wellA1));
            CurrentState = "The probe is in well A1.";
        }
    }
}
