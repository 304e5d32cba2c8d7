/*
 * An interactive action that lets the user pick the left and right worktable plates and edit their
 * heights. PrepareUI fills in default plates from the plate settings when the worktable has none.
 * Each plate setter rebuilds that side's height editor and the visibility flags the views bind to.
 * PerformAction may lock the bot and disable its Y axis at a loading port, then asks Skip or
 * Apply. On Apply it writes the editors back and stores clones on the worktable. Its finally block
 * always re-enables the axis and releases the lock and the busy view.
 */
using Telvanex.Base.Plates;
using Telvanex.Devices;
using static Telvanex.Devices.Bot;
using static Telvanex.Devices.LockManager;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.StatusManager;
using Telvanex.Worktable;
using System;
using System.Linq;

namespace Telvanex.Actions.InitializeHardware
{
    public class ConfigureWorktable : ConfigureWorktableBase
    {
        private readonly log4net.ILog logger;

        /// <summary>
        /// Chooses the busy view that PrepareBusyUI builds: the default view when true, otherwise
        /// the potentiostat view.
        /// </summary>
        private bool LoadDefault;
        public ConfigureWorktable(bool loadDefault = false) : base("Configure Worktable")
        {
            logger = LogFactory.GetLogger(typeof(ConfigureWorktable));
            IsRepeatable = true;
            OkButtonString = "Change";
            LoadDefault = loadDefault;
        }

        protected override void PrepareUI(Environment e)
        {
            // The base call must run first, because it fills LeftPlates, RightPlates and
            // PlateSettings, which the default lookup below reads.
            base.PrepareUI(e);
            Description = new ConfigureWorktableDescription();

            // Plate setup
            if (e.Worktable.LeftPlate == null)
            {
                // SingleOrDefault returns null when no plate has the configured name and throws
                // when more than one does. The fallback takes the first non-empty plate, then any
                // plate, and gives null only for an empty list.
                var defaultLeftPlate = LeftPlates.SingleOrDefault(x => x.Name == PlateSettings.LeftPlateName);
                if (defaultLeftPlate == null)
                {
                    logger.Warn($"Couldn't find left default plate with name \"{PlateSettings.LeftPlateName}\". Loading other plate as a default one.");
                    defaultLeftPlate = LeftPlates.FirstOrDefault(x => !(x is EmptyPlate)) ?? LeftPlates.FirstOrDefault();
                }

                LeftPlate = defaultLeftPlate;
                e.Worktable.LeftPlate = defaultLeftPlate;
            }
            else
            {
                // An existing worktable plate is mapped to the list entry with the same name,
                // which takes over its content offset and travel height.
                LeftPlate = GetLeftPlate(e.Worktable.LeftPlate);
            }

            if (e.Worktable.RightPlate == null)
            {
                var defaultRightPlate = RightPlates.SingleOrDefault(x => x.Name == PlateSettings.RightPlateName);
                if (defaultRightPlate == null)
                {
                    logger.Warn($"Couldn't find right default plate with name \"{PlateSettings.RightPlateName}\". Loading other plate as a default one.");
                    // Falls back to a non-empty plate that is not the same instance as the left
                    // plate, or to the left plate itself when there is none.
                    defaultRightPlate = RightPlates.FirstOrDefault(x => !(x is EmptyPlate) && x != LeftPlate) ?? LeftPlate;
                }

                RightPlate = defaultRightPlate;
                e.Worktable.RightPlate = defaultRightPlate;
            }
            else
            {
                RightPlate = GetRightPlate(e.Worktable.RightPlate);
            }
        }

        private IPlate leftPlate;
        public IPlate LeftPlate
        {
            get => leftPlate;
            set
            {
                leftPlate = value;
                NotifyPropertyChanged(nameof(LeftPlate));

                // Each selection gets a fresh editor seeded from that plate's heights, so values
                // typed for an earlier selection are discarded.
                LeftPlateEditor = PlateHeightEditor.FromPlate(value);
                ShowLeftEditor = ShowHeightEditor(value);
                EditorShown = ShowRightEditor || ShowLeftEditor;
            }
        }
        private IPlate rightPlate;
        public IPlate RightPlate
        {
            get => rightPlate;
            set
            {
                rightPlate = value;
                NotifyPropertyChanged(nameof(RightPlate));

                RightPlateEditor = PlateHeightEditor.FromPlate(value);
                ShowRightEditor = ShowHeightEditor(value);
                EditorShown = ShowRightEditor || ShowLeftEditor;
            }
        }

        private bool showRightEditor;
        public bool ShowRightEditor
        {
            get => showRightEditor;
            private set
            {
                showRightEditor = value;
                NotifyPropertyChanged(nameof(ShowRightEditor));
            }
        }

        private bool showLeftEditor;
        public bool ShowLeftEditor
        {
            get => showLeftEditor;
            private set
            {
                showLeftEditor = value;
                NotifyPropertyChanged(nameof(ShowLeftEditor));
            }
        }

        private PlateHeightEditor leftPlateEditor;
        public PlateHeightEditor LeftPlateEditor
        {
            get => leftPlateEditor;
            private set
            {
                leftPlateEditor = value;
                NotifyPropertyChanged(nameof(LeftPlateEditor));
            }
        }

        private PlateHeightEditor rightPlateEditor;
        public PlateHeightEditor RightPlateEditor
        {
            get => rightPlateEditor;
            private set
            {
                rightPlateEditor = value;
                NotifyPropertyChanged(nameof(RightPlateEditor));
            }
        }

        object busyDescription = null;


        protected override void PrepareBusyUI(Environment e)
        {
            base.PrepareBusyUI(e);
            // The DataContext is this action, so the busy view's bindings resolve against its
            // plate and editor properties.
            if (LoadDefault)
                busyDescription = new ConfigureWorktableBusyDefault { DataContext = this };
            else
                busyDescription = new ConfigureWorktableBusyDescription(e.PotentiostatVM) { DataContext = this };
        }

        protected override void PerformAction(Environment e)
        {
            try
            {
                base.PerformAction(e);

                // When Y-axis disabling is configured, a bot at a loading port is locked and its Y
                // axis disabled until the finally block.
                if (disableYAxis)
                    DisableYAxisIfAtPort();

                // Only Apply calls SetPlates; with Skip the editor values are never written back.
                if (AskUser("Skip", "Apply", busyDescription, false) == "Apply")
                {
                    // Save user input
                    SetPlates(e.Worktable, e.DeviceManager.Bot);
                }
            }
            finally
            {
                if (disableYAxis)
                    EnableYAxis();

                // The lock may come from DisableYAxisIfAtPort or from a port move in
                // MoveAndDisableYAxis, and it is released here either way.
                botLock?.Dispose();
                botLock = null;
                // Only the potentiostat view is disposable; disposing it removes its
                // potential-change subscription.
                if (busyDescription.GetType() == typeof(ConfigureWorktableBusyDescription))
                     ((ConfigureWorktableBusyDescription)busyDescription).Dispose();
                busyDescription = null;
            }
        }

        protected override void SetPlates(Worktable.Worktable worktable, IStageController stageController)
        {
            // Editor values go into the selected list instance before cloning, so the worktable's
            // copy carries them. Probe and empty plates have no editor and keep their heights.
            if (ShowLeftEditor)
                LeftPlateEditor.WriteToPlate(LeftPlate);

            worktable.LeftPlate = LeftPlate.Clone();

            if (ShowRightEditor)
                RightPlateEditor.WriteToPlate(RightPlate);

            worktable.RightPlate = RightPlate.Clone();

            var botSettings = (Telvanex.Devices.Bot.BotSettingsV1)stageController.ActiveConfiguration;
            worktable.PlateHolderLevel = botSettings.PlateHolderLevel;
        }

        protected override bool IsAtPort()
        {
            var leftPort = SpecialXYPositions.LeftLoadingPort.GetAbsPos(bot.GetXYRange(), bot.CoordinateSystem);
            var rightPort = SpecialXYPositions.RightLoadingPort.GetAbsPos(bot.GetXYRange(), bot.CoordinateSystem);
            var botPos = bot.GetCurrentStagePos();
            // Returns false only when the current X is strictly less than the left port X and
            // strictly greater than the right port X. A position equal to either port X, or
            // outside that span, counts as at a port.
            if (botPos.X < leftPort.X && botPos.X > rightPort.X)
                return false;

            return true;
        }
    }
}
