/*
 * Centres the XY stage and lowers the probe to a chosen Z offset above the bot's minimum, so the
 * probe can serve as a visual reference while the operator turns the head alignment screws.
 * PrepareUI checks that both plates are removed, and on the first run it creates the offset value
 * and the confirm command. PerformAction holds the bot lock and moves the bot. It then shows the
 * range-lines overlay and blocks on waitHandle until ConfirmCmd signals it. MoveCmd lets the
 * operator re-apply an edited offset during the wait, and ResetUI hides the overlay again.
 */
using Telvanex.Base.Commands;
using Telvanex.DataManager;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Telvanex.Settings;

namespace Telvanex.Actions
{
    public class HeadCalibrationXY : CameraDependentAction
    {
        /// <summary>
        /// Signalled by ConfirmCmd to release the blocked PerformAction; reset at every PrepareUI.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim waitHandle;

        private bool initialized;
        private QuantifiedValueLength zOffset;

        private ICommand confirmCmd;
        private ICommand moveCmd;

        /// <summary>
        /// Plate name that both worktable plates must carry for the action to start.
        /// </summary>
        private string EmptyPlateHeadline = "EmptyPlate";

        /// <summary>
        /// Default Z offset, applied on top of the bot's minimum Z position.
        /// </summary>
        public static readonly Length InitialZOffset = Length.FromMillimeter(14.4);

        public HeadCalibrationXY() : base("Head Calibration XY", CameraPositions.Bottom)
        {
            initialized = false;
            waitHandle = new System.Threading.ManualResetEventSlim();
        }

        public QuantifiedValueLength ZOffset
        {
            get { return zOffset; }
            set { zOffset = value; NotifyPropertyChanged(nameof(ZOffset)); }
        }

        public ICommand ConfirmCmd
        {
            get { return confirmCmd; }
            set { confirmCmd = value; NotifyPropertyChanged(nameof(ConfirmCmd)); }
        }

        public ICommand MoveCmd
        {
            get { return moveCmd; }
            set { moveCmd = value; NotifyPropertyChanged(nameof(MoveCmd)); }
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            CurrentState = "This action centers the xy stage and lowers the probe so the probe can be used as reference for head alignment. Make sure no plates are installed.";

            if (e.Worktable.LeftPlate.Name != EmptyPlateHeadline || e.Worktable.RightPlate.Name != EmptyPlateHeadline)
            {
                throw new Exception("All plates should be removed");
            }

            // Runs only once, so an offset edited by the operator is kept for repeated runs.
            if (!this.initialized)
            {
                // Allowed range runs from zero to the span of the bot's Z range.
                this.ZOffset = new QuantifiedValueLength(
                    "Z Offset from minimum position",
                    InitialZOffset,
                    new Range<Length>(Length.Zero, e.DeviceManager.Bot.ZRange.ToSpan())
                );

                this.ConfirmCmd = new DelegateCmd((_) => waitHandle.Set());
                this.initialized = true;
            }

            // Clears any confirm left over from an earlier run, so that the wait in PerformAction
            // does not return at once.
            this.waitHandle.Reset();
        }

        protected override void PerformAction(Environment e)
        {
            e.DeviceManager.EnsureBotAxesAreReady();

            Application.Current.Dispatcher.Invoke(() =>
            {
                Description = new DefaultBusyDescription();
            });

            this.CurrentState = "Moving to reference position...";

            var bot = e.DeviceManager.Bot;
            // The lock is held through the operator's wait as well as through the scripted moves.
            using (bot.Lock())
            {
                var minZ = bot.ZRange.Min;

                // Retracts fully before the XY move and lowers only after it. Example: a minimum Z
                // of 2 mm with the 14.4 mm default gives a target of 16.4 mm.
                bot.MoveZ(Bot.SpecialZPositions.FullyRetracted);
                bot.MoveXY(Bot.SpecialXYPositions.StageCenter);
                bot.MoveZ(minZ + this.ZOffset.QuantifiedValue);

                // Runs the Z move on a worker task so the UI stays responsive; it reuses the minZ
                // captured under the lock.
                MoveCmd = new DelegateCmd(async (_) =>
                {
                    await Task.Run(() => bot.MoveZ(minZ + this.ZOffset.QuantifiedValue));
                });

                if (e.ToolPool.TryGetTool<RangeLinesTool>(out var rangeLines))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        rangeLines.SetVisibilityScope(RangeLinesTool.VisibilityScope.Any);
                    });
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Description = new HeadCalibrationXYDescription();
                });

                this.CurrentState = "Use the alignment screws to bring the probe to the rectangle overlaid on the screen. Move in Z to bring the probe in focus for easier alignment.";
                // Blocks until the operator presses confirm.
                this.waitHandle.Wait();
            }

            base.PerformAction(e);
        }

        /// <summary>
        /// Hides the range-lines overlay again after base cleanup.
        /// </summary>
        protected override void ResetUI(Environment e)
        {
            base.ResetUI(e);

            if (e.ToolPool.TryGetTool<RangeLinesTool>(out var rangeLines))
            {
                rangeLines.SetVisibilityScope(RangeLinesTool.VisibilityScope.None);
            }
        }
    }
}
