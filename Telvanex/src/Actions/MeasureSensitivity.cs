/*
 * Reads the mean deflection at the current Z, moves Z to Step below it, reads it again and returns
 * to the start height. It then reports Step divided by the size of the change. Each reading comes
 * from MeasureDeflection.Measure and takes about one second.
 */
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Actions
{
    /// <summary>
    /// Measures the sensitivity of the probe in contact with the surface: the change of the
    /// deflection while the head moves a small step (internal measurement).
    /// </summary>
    public class MeasureSensitivity : InteractiveAction
    {
        private static readonly Length Step = Length.FromMicrometer(0.5);

        public MeasureSensitivity() : base("Measure Sensitivity")
        {
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = "Bring the probe into contact with the surface, then start.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsureBotAxesAreReady();
            Bot bot = e.DeviceManager.Bot;
            Length z = bot.GetCurrentZ();
            double before = MeasureDeflection.Measure(bot);
            bot.MoveZ(z - Step);
            double after = MeasureDeflection.Measure(bot);
            // The head goes back to z before the change is checked, so a failed measurement still
            // leaves Z where it started.
            bot.MoveZ(z);
            double change = after - before;
            if (change == 0)
            {
                throw new System.InvalidOperationException("The deflection did not change; is the probe in contact?");
            }
            // For example, Step 0.5 µm and a change of -0.25 give 0.5 / 0.25 = 2.0000.
            CurrentState = $"Sensitivity: {Step.ToMicrometer() / System.Math.Abs(change):F4} µm/V";
        }
    }
}
