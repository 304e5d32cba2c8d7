using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// Fills the probe with ink: the pressure controller pushes with the configured positive
    /// pressure step until the operator sees the ink arrive, then returns to the idle pressure.
    /// </summary>
    public class FillCantilever : InteractiveAction
    {
        public FillCantilever() : base("Fill Probe")
        {
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = "Pressure is applied to the probe until the ink reaches the tip.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsurePressureControllerIsReady();
            PressureController pressureController = e.DeviceManager.PressureController;
            try
            {
                pressureController.SetPressure(pressureController.ActiveConfiguration.PressureStepPositive.QuantifiedValue);
                CurrentState = "Filling...";
                AskUser("Done", "Press Done as soon as the ink has reached the tip of the probe.");
            }
            finally
            {
                pressureController.SetPressure(pressureController.IdlePressure.QuantifiedValue);
            }
            CurrentState = "The probe is filled.";
        }
    }
}
