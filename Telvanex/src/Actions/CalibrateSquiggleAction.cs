/*
 * Calibrates one of three alignment motors chosen by the user. PrepareUI builds two reusable
 * settings, the motor choice and an initial position, and keeps the position at its per-motor
 * default. PerformAction picks the bot's init, move, calibrate and disable calls for that motor
 * and runs them in order.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Actions
{
    public class CalibrateSquiggleAction : ActionBase
    {
        private enum SquiggleNames
        {
            M = 0,  // mirror aligner
            X = 1,
            Y = 2,
        }

        public CalibrateSquiggleAction()
            : base("Calibrate Alignment Motor") { }

        /// <summary>
        /// Created on the first PrepareUI and kept afterwards, so the same setting objects back
        /// every run.
        /// </summary>
        private QuantifiedValueLength? initPos;
        private QuantifiedEnumNames<SquiggleNames>? squiggle;

        protected override void PrepareUI(Environment e)
        {
            e.DeviceManager.EnsureBotIsPresent();
            base.PrepareUI(e);

            initPos ??= new QuantifiedValueLength("Init Position", Length.FromMicrometer(30), SynchStrategies.NoSynch);

            // The null check registers the change handler only once, so later PrepareUI calls
            // don't stack handlers.
            if (squiggle == null)
            {
                squiggle = new QuantifiedEnumNames<SquiggleNames>("Motor to calibrate", SquiggleNames.M, SynchStrategies.NoSynch);
                squiggle.PropertyChanged += (_, __) => { SetInitPosDefault(); };
            }

            // Overwrites both the 30 µm starting value and any earlier edit with the motor's
            // default, e.g. 250 µm for M.
            SetInitPosDefault();
            Description = new SettingsListVM() { squiggle, initPos };
        }

        protected override void PrepareBusyUI(Environment e)
        {
            base.PrepareBusyUI(e);

            Description = new DefaultBusyDescription();
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            var bot = e.DeviceManager.Bot;

            Action Init;
            Action<Length> SetSqPos;
            Action CalibSq;
            Action DisableSq;

            // X and Y share DisableLaserAligner; an unknown value throws before any motor call.
            switch (squiggle.GetValue())
            {
                case SquiggleNames.M:
                    Init = bot.InitMirrorAligner;
                    SetSqPos = bot.SetMirrorPos;
                    CalibSq = bot.MirrorAlignerCalibration;
                    DisableSq = bot.DisableMirrorAligner;
                    break;
                case SquiggleNames.X:
                    Init = bot.InitLaserAlignerX;
                    SetSqPos = bot.SetAlignerXPos;
                    CalibSq = bot.LaserAlignerXCalibration;
                    DisableSq = bot.DisableLaserAligner;
                    break;
                case SquiggleNames.Y:
                    Init = bot.InitLaserAlignerY;
                    SetSqPos = bot.SetAlignerYPos;
                    CalibSq = bot.LaserAlignerYCalibration;
                    DisableSq = bot.DisableLaserAligner;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Motor identifier");
            }

            CurrentState = "Initializing...";
            // Init runs outside the try, so DisableSq is called only once initialization has
            // returned.
            Init();
            try
            {
                CurrentState = "Moving to calibration position...";
                SetSqPos(initPos.QuantifiedValue);

                // A fixed one-second pause separates reaching the start position from calibrating.
                Thread.Sleep(1000);

                CurrentState = "Calibrating motor...";
                CalibSq();

                CurrentState = "Moving to default position...";
                // After calibrating, the motor is parked at 1000 µm whichever motor or start
                // position was used.
                SetSqPos(Length.FromMicrometer(1_000));
            }
            finally
            {
                // Runs even if a step fails, clearing the header and disabling the motor.
                CurrentState = "";
                DisableSq();
            }
        }

        private void SetInitPosDefault()
        {
            // Runs on every change of the motor setting, so switching from M to X sets the
            // position to 300 µm.
            switch (squiggle.GetValue())
            {
                case SquiggleNames.M:
                    initPos.QuantifiedValue = Length.FromMicrometer(250);
                    break;
                case SquiggleNames.X:
                case SquiggleNames.Y:
                    initPos.QuantifiedValue = Length.FromMicrometer(300);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Motor identifier");
            }
        }
    }
}
