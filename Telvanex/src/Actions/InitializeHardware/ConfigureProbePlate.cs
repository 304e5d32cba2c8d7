/*
 * Configures the plate on the worktable's right side as a repeatable, skippable step. Preparing
 * the UI loads the right plate through GetPlate and builds a height editor for it. Performing the
 * action writes any shown edits back and stores a clone on the worktable, along with the bot's
 * plate holder level. Resetting re-enables the Y axis and releases the bot lock even if the base
 * reset throws.
 */
using System;
using System.Windows;
using Telvanex.Actions;
using Telvanex.Devices;
using static Telvanex.Devices.Bot;
using Telvanex.Base;
using Telvanex.Worktable;
using Telvanex.Shared.Units;
using Telvanex.Base.Plates;

namespace Telvanex.Actions.InitializeHardware
{
    public class ConfigureProbePlate : ConfigureWorktableBase
    {
        private IPlate plate;
        private PlateHeightEditor plateEditor;

        public ConfigureProbePlate(string name = "Configure Plate")
            : base(name)
        {
            IsRepeatable = true;
            IsSkippable = true;

            OkButtonString = "Change";
        }

        public IPlate Plate
        {
            get { return plate; }
            set
            {
                plate = value;
                NotifyPropertyChanged(nameof(Plate));

                // Assigning a plate rebuilds the editor and recomputes EditorShown, so edits held
                // in the previous editor are discarded.
                PlateEditor = PlateHeightEditor.FromPlate(value);
                EditorShown = ShowHeightEditor(value);
            }
        }

        public PlateHeightEditor PlateEditor
        {
            get { return plateEditor; }
            private set
            {
                plateEditor = value;
                NotifyPropertyChanged(nameof(PlateEditor));
            }
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            Description = new ConfigureProbePlateDescription();
            Plate = GetPlate(e.Worktable.RightPlate);

            if (this.disableYAxis)
            {
                DisableYAxisIfAtPort();
            }
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);

            SetPlates(e.Worktable, e.DeviceManager.Bot);
        }

        protected override void ResetUI(Environment e)
        {
            try
            {
                base.ResetUI(e);
            }
            finally
            {
                // The finally block still restores the Y axis and disposes the lock when
                // base.ResetUI throws.
                if (this.disableYAxis)
                {
                    EnableYAxis();
                }

                botLock?.Dispose();
                // Clearing the field keeps a repeated run's reset from disposing the same lock
                // twice.
                botLock = null;
            }
        }

        protected override void SetPlates(Telvanex.Worktable.Worktable worktable, IStageController stageController)
        {
            if (EditorShown)
            {
                // Edits reach Plate only when the editor was shown; otherwise the plate is stored
                // unchanged.
                PlateEditor.WriteToPlate(Plate);
            }

            worktable.RightPlate = Plate.Clone();

            // The cast throws InvalidCastException if the active configuration is not
            // BotSettingsV1.
            var config = (BotSettingsV1)stageController.ActiveConfiguration;
            worktable.PlateHolderLevel = config.PlateHolderLevel;
        }

        protected override bool IsAtPort()
        {
            var specialPosition = SpecialXYPositions.RightLoadingPort.GetAbsPos(bot.GetXYRange(), bot.CoordinateSystem);
            Length currentPos = bot.GetCurrentStagePos().X;

            // At or below the port's X counts as at port, e.g. port X 10 mm and stage X 8 mm gives
            // true.
            return currentPos.CompareTo(specialPosition.X) <= 0;
        }
    }
}
