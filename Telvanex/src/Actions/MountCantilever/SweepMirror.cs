using System.Linq;
using Telvanex.Devices;
using Telvanex.Shared.Units;
using static Telvanex.Devices.Bot;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// Sweeps the mirror of the beam path over its range and leaves it where the photodiode
    /// scored best.
    /// </summary>
    public class SweepMirror : ActionBase
    {
        public SweepMirror() : base("Sweep Mirror")
        {
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = "The mirror is swept to find the best reflection of the beam.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsureBotIsPresent();
            Bot bot = e.DeviceManager.Bot;
            bot.InitMirrorAligner();
            // Each sample: mirror position [µm], photodiode value, score of the value.
            var samples = bot.SweepAlignerMirror(SweepModes.ClosedLoop, SweepAlignment.Mode1).ToList();
            if (samples.Count == 0)
            {
                throw new System.InvalidOperationException("The mirror sweep returned no values.");
            }
            var best = samples.OrderByDescending(s => s.Item3).First();
            bot.SetMirrorPos(Length.FromMicrometer(best.Item1));
            CurrentState = $"The mirror is at {Length.FromMicrometer(best.Item1)} (photodiode {best.Item2}).";
        }
    }
}
