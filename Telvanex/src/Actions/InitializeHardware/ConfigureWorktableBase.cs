/*
 * A shared base for worktable configuration actions. It gathers the plate lists and plate
 * settings, and builds a command that moves the bot to a loading port. That same command object is
 * registered on the bot and used as the owner of the bot locks. When the bot settings ask for it,
 * a port move keeps its lock in botLock and leaves the Y axis disabled. Subclasses must later
 * re-enable the axis and release the lock, and they supply IsAtPort and SetPlates.
 * PlateHeightEditor converts a plate's heights to and from editable values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telvanex.Base.Plates;
using Telvanex.Devices;
using static Telvanex.Devices.Bot;
using static Telvanex.Devices.LockManager;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.StatusManager;
using Telvanex.Worktable;

namespace Telvanex.Actions.InitializeHardware
{
    public abstract class ConfigureWorktableBase : InteractiveAction
    {

        protected Settings.PlateSettingsV1 PlateSettings { get; set; }

        public IEnumerable<IPlate> Plates { get; protected set; }
        public IEnumerable<IPlate> LeftPlates { get; protected set; }
        public IEnumerable<IPlate> RightPlates { get; protected set; }
        public Tools.AfmCmd MoveToPortCmd { get; protected set; }
        public SpecialXYPositions LeftPort { get { return SpecialXYPositions.LeftLoadingPort; } }
        public SpecialXYPositions RightPort { get { return SpecialXYPositions.RightLoadingPort; } }

        protected Devices.Bot bot;
        protected bool editorShown;
        protected Worktable.Worktable worktable;
        protected ILockControl botLock;
        protected bool yAxisDisabled;

        public bool EditorShown
        {
            get => editorShown;
            protected set
            {
                if (editorShown != value)
                {
                    editorShown = value;
                    NotifyPropertyChanged(nameof(EditorShown));
                }
            }
        }

        protected bool disableYAxis;

        protected ConfigureWorktableBase(string name) : base(name)
        {
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            // The delegate casts its argument to SpecialXYPositions and moves there, and it
            // returns null.
            MoveToPortCmd = new Tools.AfmCmd(null, pos =>
            {
                Move((SpecialXYPositions)pos);
                return null;
            }, null);
            e.DeviceManager.Bot.AddExternalCmd(MoveToPortCmd);

            Plates = e.EnvironmentModel.PlateManager.Plates;
            LeftPlates = e.EnvironmentModel.PlateManager.LeftPlates;
            RightPlates = e.EnvironmentModel.PlateManager.RightPlates;

            LoadDefaultPlateSettings(e.Settings, e.StatusManager);

            bot = e.DeviceManager.Bot;
            worktable = e.Worktable;
            // A missing (null) DisableYAxisOnExchange setting is treated as true.
            disableYAxis = ((BotSettingsV1)bot.ActiveConfiguration).DisableYAxisOnExchange ?? true;
        }

        protected IPlate GetPlate(IPlate plate)
        {
            // Returns the list's own instance, not a copy, after overwriting its content offset
            // and travel height with the given plate's. Single throws if no plate, or more than
            // one, has that name.
            var result = Plates.Single(x => x.Name == plate.Name);
            result.ContentOffset = plate.ContentOffset;
            result.TravelHeight = plate.TravelHeight;
            return result;
        }

        protected IPlate GetLeftPlate(IPlate plate)
        {
            var result = LeftPlates.Single(x => x.Name == plate.Name);
            result.ContentOffset = plate.ContentOffset;
            result.TravelHeight = plate.TravelHeight;
            return result;
        }

        protected IPlate GetRightPlate(IPlate plate)
        {
            var result = RightPlates.Single(x => x.Name == plate.Name);
            result.ContentOffset = plate.ContentOffset;
            result.TravelHeight = plate.TravelHeight;
            return result;
        }

        private void LoadDefaultPlateSettings(SettingsHandler settingsHandler, StatusManagerVM statusManager)
        {
            // If there are no plate settings loaded, try to load them
            if (PlateSettings == null)
            {
                if (settingsHandler.PlateSettings == null)
                {
                    settingsHandler.LoadPlateSettings(error =>
                        statusManager.AddMessage(ExtendedStatusMessage.ConfigurationError(error, MessageType.Warning)));
                }

                PlateSettings = settingsHandler.PlateSettings;
            }
        }

        protected void DisableYAxisIfAtPort()
        {
            // The lock stays in botLock after this returns, so the bot remains locked and the Y
            // axis disabled until the subclass releases them.
            if (IsAtPort())
            {
                botLock = bot.Lock(MoveToPortCmd);
                DisableYAxis();
            }
        }

        protected void Move(SpecialXYPositions pos)
        {
            if (disableYAxis)
                MoveAndDisableYAxis(pos);
            else
                MoveWithoutDisable(pos);
        }

        private void MoveWithoutDisable(SpecialXYPositions pos)
        {
            try
            {
                // Here the lock is held only for the duration of the move and is released by the
                // using block.
                using (bot.Lock(MoveToPortCmd))
                {
                    // Move bot into safe position
                    bot.MoveZ(SpecialZPositions.FullyRetracted);
                    bot.MoveXY(pos);

                }
            }
            catch (Exception ex)
            {
                // Errors are shown and logged, not rethrown, so a failed move does not end the
                // action.
                StatusManagerVM.ShowAndLog(ex, ErrorSeverityLevels.Error);
            }
        }

        private void MoveAndDisableYAxis(SpecialXYPositions pos)
        {
            try
            {
                // The first move takes the lock and keeps it. Later moves reuse it, but they must
                // first re-enable the Y axis that the previous move disabled.
                if (botLock == null)
                    botLock = bot.Lock(MoveToPortCmd);
                else
                    EnableYAxis();

                // Move bot into safe position
                bot.MoveZ(SpecialZPositions.FullyRetracted);
                bot.MoveXY(pos);

                DisableYAxis();
            }
            catch (Exception ex)
            {
                // An exception skips DisableYAxis, leaving the axis in whatever state it reached
                // and the lock still held for the finally block.
                StatusManagerVM.ShowAndLog(ex, ErrorSeverityLevels.Error);
            }
        }

        protected void DisableYAxis()
        {
            // The yAxisDisabled flag makes repeated calls send DisableY to the bot only once;
            // EnableYAxis mirrors this for EnableY.
            if (!yAxisDisabled)
                bot.DisableY();

            yAxisDisabled = true;
        }

        protected void EnableYAxis()
        {
            if (yAxisDisabled)
                bot.EnableY();

            yAxisDisabled = false;
        }

        protected abstract void SetPlates(Worktable.Worktable worktable, IStageController stageController);

        protected abstract bool IsAtPort();

        protected bool ShowHeightEditor(IPlate p)
        {
            // Only plates that are neither probe nor empty plates get an editor shown, and only
            // those have values written back by SetPlates.
            return !(p is ProbePlate) && !(p is EmptyPlate);
        }

        public class PlateHeightEditor : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public QuantifiedValueLength TravelOffset { get; }
            public QuantifiedValueLength PlateHeight { get; }
            public QuantifiedValueLength ContentHeight { get; }

            private PlateHeightEditor(Length travelOffset, Length plateHeight, Length contentHeight)
            {
                TravelOffset = new QuantifiedValueLength("Travel Offset", travelOffset);
                PlateHeight = new QuantifiedValueLength("Plate Height", plateHeight);
                ContentHeight = new QuantifiedValueLength("Content Height", contentHeight);
            }

            /// <summary>
            /// Travel height is stored absolutely: plate height 10 mm with travel offset 5 mm gives
            /// the plate a travel height of 15 mm.
            /// </summary>
            internal void WriteToPlate(IPlate p)
            {
                p.ContentOffset = this.ContentHeight.QuantifiedValue;
                p.TravelHeight = this.PlateHeight.QuantifiedValue + this.TravelOffset.QuantifiedValue;
                p.PlateHeight = this.PlateHeight.QuantifiedValue;
            }

            internal static PlateHeightEditor FromPlate(IPlate p)
            {
                // Reverses WriteToPlate: a travel height of 15 mm over a plate height of 10 mm
                // yields a travel offset of 5 mm.
                return new PlateHeightEditor(p.TravelHeight - p.PlateHeight, p.PlateHeight, p.ContentOffset);
            }

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
