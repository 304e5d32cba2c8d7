using System.Threading;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Telvanex.Base.Plates;


namespace Telvanex.Actions
{

    /// <summary>
    /// Performs z-axis calibration
    /// </summary>
    public class StageCalibrationZ : InteractiveAction
    {

        /// <summary>
        /// This offset is added to the averaged minimum contact Z to give the plate holder level.
        /// </summary>
        private static readonly Length ProbeHolderOffset = Length.FromMillimeter(-14.57);

        /// <summary>
        /// Represents a z-axis calibration position.
        /// </summary>
        public class Position
        {
            private readonly string side;


            /// <summary>
            /// Initializes a new instance of the <see cref="Position"/> class.
            /// </summary>
            /// <param name="plate">The plate.</param>
            /// <param name="location">The location.</param>
            /// <param name="side">The side.</param>
            public Position(IPlate plate, ProbeLocation location, string side)
            {
                this.Plate = plate;
                this.Location = location;
                this.side = side;
                // Zero also means "not measured yet" in UpdateZPos.
                this.CurrentZ = new QuantifiedValueLength("Current Z", Length.Zero, SynchStrategies.Manual);
                this.ZMin = new QuantifiedValueLength("Minimum Z", Length.Zero, SynchStrategies.Manual);
            }

            /// <summary>
            /// Gets the name.
            /// </summary>
            /// <value>
            /// The name.
            /// </value>
            public string Name { get { return this.Location.Tag + " (" + this.side + ")"; } }

            /// <summary>
            /// Gets the plate.
            /// </summary>
            /// <value>
            /// The plate.
            /// </value>
            public IPlate Plate { get; }

            /// <summary>
            /// Gets the location.
            /// </summary>
            /// <value>
            /// The location.
            /// </value>
            public ProbeLocation Location { get; }

            /// <summary>
            /// Gets the current z-position.
            /// </summary>
            /// <value>
            /// The current z-position.
            /// </value>
            public QuantifiedValueLength CurrentZ { get; }

            /// <summary>
            /// Gets the minimal z-position
            /// </summary>
            /// <value>
            /// The minimal z-position.
            /// </value>
            public QuantifiedValueLength ZMin { get; }
        }

        private StageCalibrationZ.Position currentPosition;
        private List<StageCalibrationZ.Position> positions;

        /// <summary>
        /// Gets the left plate.
        /// </summary>
        /// <value>
        /// The left plate.
        /// </value>
        public IProbePlate LeftPlate { get; private set; }

        /// <summary>
        /// Gets the right plate.
        /// </summary>
        /// <value>
        /// The right plate.
        /// </value>
        public IProbePlate RightPlate { get; private set; }

        /// <summary>
        /// Gets the measured positions.
        /// </summary>
        /// <value>
        /// The measured positions.
        /// </value>
        public ObservableCollection<StageCalibrationZ.Position> MeasuredPositions { get; } = new ObservableCollection<StageCalibrationZ.Position>();

        /// <summary>
        /// Initializes a new instance of the <see cref="StageCalibrationZ"/> class.
        /// </summary>
        public StageCalibrationZ()
            : base("Stage Calibration Z")
        {
        }

        /// <summary>
        /// <see cref="InteractiveAction.PrepareUI(Environment)"/>
        /// </summary>
        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            e.DeviceManager.EnsureBotIsPresent();

            this.positions = new List<StageCalibrationZ.Position>();

            // The probe selection is later read from these clones, while the positions refer to
            // the worktable plates themselves.
            if (e.Worktable.LeftPlate is IProbePlate)
                this.LeftPlate = (IProbePlate)e.Worktable.LeftPlate.Clone();

            if (e.Worktable.RightPlate is IProbePlate)
                this.RightPlate = (IProbePlate)e.Worktable.RightPlate.Clone();

            if (this.LeftPlate == null && this.RightPlate == null)
                throw new Exception("No probe plate is installed");

            if (!e.DeviceManager.Bot.IsProbePresent())
                throw new Exception("Z calibration requires a mounted probe");

            Description = new StageCalibrationZDescription();
        }

        /// <summary>
        /// Prepares the busy UI.
        /// </summary>
        protected override void PrepareBusyUI(Environment e)
        {
            base.PrepareBusyUI(e);

            var posList = new List<StageCalibrationZ.Position>();
            if (this.LeftPlate != null)
                posList.AddRange(this.LeftPlate.Probes.Where(p => p.IsSelected).Select(p => new StageCalibrationZ.Position(e.Worktable.LeftPlate, p, "Left")));
            if (this.RightPlate != null)
                posList.AddRange(this.RightPlate.Probes.Where(p => p.IsSelected).Select(p => new StageCalibrationZ.Position(e.Worktable.RightPlate, p, "Right")));

            // ApplyNewValues averages over the positions, and that needs at least one.
            if (posList.Count == 0)
                throw new Exception("No positions selected");

            this.positions = posList;
            // The busy description binds to this action to show MeasuredPositions.
            Description = new StageCalibrationZBusyDescription() { DataContext = this };
        }

        /// <summary>
        /// <see cref="InteractiveAction.PerformAction(Environment)"/>
        /// </summary>
        protected override void PerformAction(Environment e)
        {
            e.DeviceManager.EnsureBotAxesAreReady();

            var stageController = e.DeviceManager.Bot;
            var okResponse = this.Description;

            this.CurrentState = "Retracting Z...";
            // Z is retracted before the first XY move.
            stageController.MoveZ(Bot.SpecialZPositions.FullyRetracted);

            for (int i = 0; i < this.positions.Count; ++i)
            {
                this.currentPosition = this.positions[i];

                // Add the current position to the gui
                ActionHelper.Dispatch(Application.Current, () => this.MeasuredPositions.Add(this.currentPosition));

                this.CurrentState = "Moving to next probe holder...";
                this.MoveToRef1(e.Worktable, stageController, this.currentPosition);
                // Z is disabled so the operator can lower the axis by hand.
                stageController.DisableZ();

                try
                {
                    this.CurrentState = "Carefully lower the z-Axis until contact is made with the probe holder...";
                    // The finally block removes the client even if the prompt throws. Otherwise
                    // UpdateZPos would keep writing to currentPosition.
                    stageController.XYZPos.AddClient(stageController.XYZPos.StreamFreq, this.UpdateZPos);
                    this.AskUser("Continue", okResponse);
                }
                catch
                {
                    // A cancelled or aborted prompt must not leave Z disabled.
                    stageController.EnableZ();
                    throw;
                }
                finally
                {
                    stageController.XYZPos.DeleteClient(this.UpdateZPos);
                }

                System.Threading.Thread.Sleep(200);

                // Z must be re-enabled before the motorised retract.
                stageController.EnableZ();

                this.CurrentState = "Retracting Z...";
                stageController.MoveZ(Bot.SpecialZPositions.FullyRetracted);

                this.CurrentState = string.Empty;
                // The last prompt says "Done" instead of "Next position".
                this.AskUser(i < this.positions.Count - 1 ? "Next position" : "Done", okResponse);
            }

            ApplyNewValues(e);
        }

        /// <summary>
        /// Determines whether new values should be applied.
        /// </summary>
        protected virtual void ApplyNewValues(Environment e)
        {
            // The average is computed in millimetres. For example, minima of -20.00 and -20.10 mm
            // average to -20.05 mm; adding -14.57 mm gives -34.62 mm.
            Length newLevel = Length.FromMillimeter(this.positions.Average(p => p.ZMin.QuantifiedValue.ToMillimeter())) + StageCalibrationZ.ProbeHolderOffset;
            if (AskUser("Yes", "No", $"Do you want to apply the new plate holder level of {newLevel}? The currently active level is {e.DeviceManager.Settings.BotSettings.PlateHolderLevel}.") == "Yes")
            {
                e.DeviceManager.Settings.BotSettings.PlateHolderLevel = newLevel;
                AskUser("Please restart the software to apply the new plate holder level.");
            }
        }

        /// <summary>
        /// <see cref="InteractiveAction.ResetUI(Environment)"/>
        /// </summary>
        protected override void ResetUI(Environment e)
        {
            // The positions shown are cleared so the next run starts with an empty list.
            this.MeasuredPositions.Clear();

            this.LeftPlate = null;
            this.RightPlate = null;

            base.ResetUI(e);
        }

        /// <summary>
        /// Moves to the reference position of the specified position
        /// </summary>
        private void MoveToRef1(Worktable.Worktable worktable, IStageController stageController, StageCalibrationZ.Position position)
        {
            Pos2D probePos = worktable.GetAbsolutePosition(position.Plate, position.Location.ProbeCenter);
            // The bottom camera is centred over the probe centre, and the cantilever keeps its
            // current state.
            BotChauffeur.CamToXY(stageController, worktable, CameraPositions.Bottom, probePos, RetractCantileverOptions.Keep);
        }

        /// <summary>
        /// Updates current z-position of the <see cref="currentPosition"/>
        /// </summary>
        private void UpdateZPos(ChoppedInfo<Pos3D> posUpdate)
        {
            // This runs on each position stream update while Z is disabled. ZMin keeps the lowest
            // Z seen, and a stored minimum of exactly zero is replaced by the next reading.
            this.currentPosition.CurrentZ.QuantifiedValue = posUpdate.Value.Z;

            // If the probe's Z-min has been not set yet or is at same height as reference, set it to Z-current
            if (this.currentPosition.ZMin.QuantifiedValue.CompareTo(Length.Zero) == 0)
                this.currentPosition.ZMin.QuantifiedValue = this.currentPosition.CurrentZ.QuantifiedValue;

            if (this.currentPosition.CurrentZ.QuantifiedValue < this.currentPosition.ZMin.QuantifiedValue)
                this.currentPosition.ZMin.QuantifiedValue = this.currentPosition.CurrentZ.QuantifiedValue;
        }
    }
}
