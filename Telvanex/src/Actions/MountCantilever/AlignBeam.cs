using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// Centres the laser beam on the probe with the laser aligner: both aligner axes find their
    /// hard stops and calibrate, then the detected beam centre is reported.
    /// </summary>
    public class AlignBeam : ActionBase
    {
        public AlignBeam() : base("Align Beam")
        {
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = "The laser is aligned on the probe.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsureBotIsPresent();
            Bot bot = e.DeviceManager.Bot;
            bot.LaserOn();
            bot.InitLaserAlignerX();
            bot.InitLaserAlignerY();
            bot.LaserAlignerXCalibration();
            bot.LaserAlignerYCalibration();
            if (!bot.TryReadLaserCenterPos(out System.Tuple<Length, Length> center))
            {
                throw new System.InvalidOperationException("The laser beam was not found on the probe.");
            }
            CurrentState = $"The beam is centred at {center.Item1}, {center.Item2}.";
        }
    }
}
