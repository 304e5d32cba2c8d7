/*
 * Drives a bot-mounted tip through a user-editable sequence of wash wells and exposes that
 * sequence to WPF bindings. WashCmd runs Wash, which for each WashStep lifts to travel height,
 * moves over the well, sets pressure, lowers to 2 mm above the well floor and waits for the step
 * duration; CancelWash can interrupt any of these phases. The two share the aborted flag and the
 * cancelAction delegate: Wash swaps cancelAction before each blocking call so a cancel stops
 * whatever is moving at that moment, and FailIfAborted after each call turns a cancel into a
 * BotException. Worktable plate changes rebind or drop steps through WashStep.ExchangePlate.
 */
using Telvanex.Base.Plates;
using Telvanex.Classes;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Telvanex.Tools
{
    public class WashToolVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Set by CancelWash and cleared at the start of each Wash; read by FailIfAborted and by
        /// Wash's finally block, which skips hiding the tool after a cancel.
        /// </summary>
        private bool aborted;
        private bool isNotWashing;
        /// <summary>
        /// Holds the stop action for the phase Wash is currently in; it is null before the first
        /// step and after each step completes, so a cancel arriving then does nothing and sets no
        /// abort flag.
        /// </summary>
        private Action cancelAction;

        private readonly DeviceManager deviceManager;
        private bool isEditing;
        /// <summary>
        /// When true, washing is allowed without a probe mounted, pressure is zeroed after every
        /// run, a cancel fully retracts the bot, and the XY/Z return to the start position is
        /// skipped.
        /// </summary>
        internal bool ShouldWashingWithoutProbeBeEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public WashToolVM(DeviceManager deviceManager, Worktable.Worktable worktable, bool shouldWashingWithoutProbeBeEnabled)
        {
            this.deviceManager = deviceManager;
            Worktable = worktable;
            ShouldWashingWithoutProbeBeEnabled = shouldWashingWithoutProbeBeEnabled;
            
            WashCmd = new AfmCmd(null, Wash, CancelWash);
            RemoveElementCmd = new DelegateCommand(Remove);
            WashSequence = new ObservableCollection<WashStep>();
            // The collection was just created and is empty here, so the view starts in editing
            // mode.
            if (WashSequence.Count == 0)
            {
                IsEditing = true;
            }
            // Returning to the starting position after a run stays off until it is set.
            RestorePos = false;
            IsNotWashing = true;
            // Keeps steps consistent when a plate is swapped on the worktable; see PlateChanged.
            Worktable.OnPlateChanged += Worktable_OnPlateChanged;
        }

        public AfmCmd WashCmd { get; }
        public bool RestorePos { get; set; }
        public ICommand RemoveElementCmd { get; }

        public bool IsNotWashing
        {
            get => isNotWashing;
            // Entering a run forces editing off; the notification is raised on every set, even for
            // an unchanged value.
            private set
            {
                isNotWashing = value;
                if (!isNotWashing)
                {
                    IsEditing = false;
                }
                NotifyPropertyChanged();
            }
        }

        public bool IsEditing
        {
            get => isEditing;
            set
            {
                if (Equals(isEditing, value))
                {
                    return;
                }
                isEditing = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Fixed wells of the right-hand plate used by the automatic tip-washing sequence; built by
        /// InitializeWashWells.
        /// </summary>
        private UserPlateWashWell C2well;
        private UserPlateWashWell C4well;
        private UserPlateWashWell B2well;
        private UserPlateWashWell B4well;

        private UserPlateWashWell A1well;
        private UserPlateWashWell A2well;
        private UserPlateWashWell A3well;
        private UserPlateWashWell A4well;

        /// <summary>
        /// Rebuilds the eight fixed wells against the current right plate's name, so each call
        /// picks up the plate present at that moment. Each is a 9 mm ellipse with a canvas point
        /// and a millimetre plate position; wells sharing a row letter share the plate Y (A at
        /// 69.8, B at 42.8, C at 15.8), and wells sharing a column number share the plate X.
        /// </summary>
        private void InitializeWashWells()
        {
            C2well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Shared.Units.Length.FromMillimeter(9.0), Shared.Units.Length.FromMillimeter(9.0))),
            "C2", new System.Windows.Point(46.0, 65.0), new PlatePos2D(Shared.Units.Length.FromMillimeter(50.5), Shared.Units.Length.FromMillimeter(15.8)));
            C4well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Shared.Units.Length.FromMillimeter(9.0), Shared.Units.Length.FromMillimeter(9.0))),
           "C4", new System.Windows.Point(100.0, 65.0), new PlatePos2D(Shared.Units.Length.FromMillimeter(104.5), Shared.Units.Length.FromMillimeter(15.8)));
            B2well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Shared.Units.Length.FromMillimeter(9.0), Shared.Units.Length.FromMillimeter(9.0))),
           "B2", new System.Windows.Point(46.0, 38.0), new PlatePos2D(Shared.Units.Length.FromMillimeter(50.5), Shared.Units.Length.FromMillimeter(42.8)));
            B4well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Shared.Units.Length.FromMillimeter(9.0), Shared.Units.Length.FromMillimeter(9.0))),
           "B4", new System.Windows.Point(100.0, 38.0), new PlatePos2D(Shared.Units.Length.FromMillimeter(104.5), Shared.Units.Length.FromMillimeter(42.8)));
            A1well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Shared.Units.Length.FromMillimeter(9.0), Shared.Units.Length.FromMillimeter(9.0))),
           "A1", new System.Windows.Point(19.0, 11.0), new PlatePos2D(Shared.Units.Length.FromMillimeter(23.5), Shared.Units.Length.FromMillimeter(69.8)));
            A2well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Shared.Units.Length.FromMillimeter(9.0), Shared.Units.Length.FromMillimeter(9.0))),
                "A2", new System.Windows.Point(46.0, 11.0), new PlatePos2D(Shared.Units.Length.FromMillimeter(50.5), Shared.Units.Length.FromMillimeter(69.8)));
            A3well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Shared.Units.Length.FromMillimeter(9.0), Shared.Units.Length.FromMillimeter(9.0))),
           "A3", new System.Windows.Point(73.0, 11.0), new PlatePos2D(Shared.Units.Length.FromMillimeter(77.5), Shared.Units.Length.FromMillimeter(69.8)));
            A4well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Shared.Units.Length.FromMillimeter(9.0), Shared.Units.Length.FromMillimeter(9.0))),
           "A4", new System.Windows.Point(100.0, 11.0), new PlatePos2D(Shared.Units.Length.FromMillimeter(104.5), Shared.Units.Length.FromMillimeter(69.8)));
        }

        /// <summary>
        /// Replaces the whole sequence with five right-plate steps, C4, B4, A4, C2, B2 in that
        /// order, each at 0 mbar for 10 s; any steps built by the user are discarded.
        /// InitiateTipWashing calls this just before executing WashCmd.
        /// </summary>
        public void AddTipWashingSteps()
        {
            InitializeWashWells();
            WashSequence.Clear();
            WashStep WashStep = new WashStep(new QuantifiedValuePressure("Pressure", Shared.Units.Pressure.FromMillibar(0), default(SynchStrategies)),
            new QuantifiedValueTime("Duration", Time.FromSeconds(10), default(SynchStrategies)), C4well, Worktable.RightPlate as IWashPlate, PlateLocation.Right);
            WashSequence.Add(WashStep);
            WashStep = new WashStep(new QuantifiedValuePressure("Pressure", Shared.Units.Pressure.FromMillibar(0), default(SynchStrategies)),
            new QuantifiedValueTime("Duration", Time.FromSeconds(10), default(SynchStrategies)), B4well, Worktable.RightPlate as IWashPlate, PlateLocation.Right);
            WashSequence.Add(WashStep);
            WashStep = new WashStep(new QuantifiedValuePressure("Pressure", Shared.Units.Pressure.FromMillibar(0), default(SynchStrategies)),
            new QuantifiedValueTime("Duration", Time.FromSeconds(10), default(SynchStrategies)), A4well, Worktable.RightPlate as IWashPlate, PlateLocation.Right);
            WashSequence.Add(WashStep);
            WashStep = new WashStep(new QuantifiedValuePressure("Pressure", Shared.Units.Pressure.FromMillibar(0), default(SynchStrategies)),
            new QuantifiedValueTime("Duration", Time.FromSeconds(10), default(SynchStrategies)), C2well, Worktable.RightPlate as IWashPlate, PlateLocation.Right);
            WashSequence.Add(WashStep);
            WashStep = new WashStep(new QuantifiedValuePressure("Pressure", Shared.Units.Pressure.FromMillibar(0), default(SynchStrategies)),
            new QuantifiedValueTime("Duration", Time.FromSeconds(10), default(SynchStrategies)), B2well, Worktable.RightPlate as IWashPlate, PlateLocation.Right);
            WashSequence.Add(WashStep);
        }

        public ObservableCollection<WashStep> WashSequence { get; }
        public Worktable.Worktable Worktable { get; }

        /// <summary>
        /// Clears any error state left on WashCmd by a failed or aborted run.
        /// </summary>
        internal void Cleanup()
        {
            WashCmd.ResetError();
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Bound to RemoveElementCmd; a non-null parameter that is not a WashStep makes the cast
        /// throw.
        /// </summary>
        private void Remove(object o)
        {
            WashSequence.Remove((WashStep)o);
        }

        /// <summary>
        /// Runs the whole sequence synchronously on the calling thread and returns null on every
        /// path that completes; failures and cancels surface as exceptions. The finally block also
        /// runs for the empty-sequence early return, so the view is reset and the tool hidden in
        /// that case too.
        /// </summary>
        private IResult Wash(object o)
        {
            aborted = false;
            cancelAction = null;
            // Used as an interruptible sleep: the wait ends when the step duration elapses, or
            // earlier when the cancel action sets the event.
            ManualResetEventSlim sleepEvent = new ManualResetEventSlim();
            PressureController pctrl = deviceManager.PressureController;
            Bot bot = deviceManager.Bot;
            Worktable.Worktable worktable = Worktable;
            // Set before the try, so the finally block is where it is turned back on for every
            // outcome.
            IsNotWashing = false;
            try
            {
                if (!WashSequence.Any())
                {
                    return null;
                }

                deviceManager.EnsureBotAxesAreReady();

                // A missing probe stops the run unless washing without a probe is enabled.
                if (!bot.IsProbePresent() && !ShouldWashingWithoutProbeBeEnabled)
                {
                    throw new BotException("Wash run is forbidden when no probe is mounted");
                }

                // Captured before any movement, so the optional restore at the end returns to
                // where the run started.
                Pos3D restorePos = bot.GetCurrentStagePos();
                // The bot lock is held across all steps and the restore moves, and is released
                // when the using block exits, including by exception.
                using (bot.Lock(WashCmd))
                {
                    foreach (WashStep washStep in WashSequence)
                    {
                        // Marks the step in the UI; it is cleared only on normal completion, so
                        // after a failure the failing step stays marked.
                        washStep.IsWashing = true;

                        IWashPlate plate = washStep.Plate;
                        PlatePos2D platePos = washStep.Well.WashPosition;

                        //points like A-0 have correct vertical positions, no need to check it
                        if (!(plate is ProbePlate) && !plate.IsPointInSampleArea(platePos))
                        {
                            throw new BotException("Selected well position is out of bounds");
                        }

                        // A new token source for each step; its Cancel is the stop action while
                        // moving to travel height.
                        CancellationTokenSource cts = new CancellationTokenSource();
                        cancelAction = cts.Cancel;

                        BotChauffeur.ToTravelHeight(bot, Worktable, cts.Token);
                        FailIfAborted();

                        // Converts the plate-relative well position into an absolute worktable
                        // position for the XY move.
                        Pos2D microscopePlatePos = worktable.GetAbsolutePosition(plate, platePos);

                        cancelAction = () =>
                        {
                            bot.StopMoveX();
                            bot.StopMoveY();
                        };
                        BotChauffeur.TipToXYUsingBottomCameraPosition(bot, Worktable, microscopePlatePos);
                        FailIfAborted();

                        // Pressure is set before the descent, so each stop action from here on
                        // releases it.
                        pctrl.SetPressure(washStep.Pressure.QuantifiedValue);
                        // 2mm above the bottom of well seems reasonable
                        Length preciseHeight = plate.GetHeightFromPos(platePos) + Shared.Units.Length.FromMillimeter(2);
                        cancelAction = () => { 
                            pctrl.ReleasePressure();
                            bot.StopMoveZ();
                        };
                        // Absolute Z target: for example, if the plate reports 5 mm at this
                        // position, the tip goes to PlateHolderLevel + 7 mm.
                        bot.MoveZ(worktable.PlateHolderLevel + preciseHeight);
                        FailIfAborted();

                        // The stop action for the dwell releases pressure and sets sleepEvent so
                        // the wait below returns early; a 10 s Duration becomes a 10000 ms wait.
                        cancelAction = () => {
                            pctrl.ReleasePressure();
                            sleepEvent.Set();
                        };
                        //now wait until time ends
                        sleepEvent.Wait((int)washStep.Duration.QuantifiedValue.ToMilliseconds());
                        FailIfAborted();
                        // Cleared so that a cancel arriving between steps does nothing.
                        cancelAction = null;
                        washStep.IsWashing = false;
                    }

                    //retract tip from well, next retract probe from plate holder
                    if (RestorePos)
                    {
                        // Fully retracting first means the later XY move happens with the tip
                        // withdrawn.
                        cancelAction = () => bot.StopMoveZ();
                        BotChauffeur.FullyRetract(bot);
                        FailIfAborted();

                        //enable restore pos only when probe is present
                        if (!ShouldWashingWithoutProbeBeEnabled)
                        {
                            cancelAction = () =>
                            {
                                bot.StopMoveX();
                                bot.StopMoveY();
                            };
                            // XY is restored before Z, each with its own stop action.
                            bot.MoveXY(restorePos);
                            FailIfAborted();

                            cancelAction = bot.StopMoveZ;
                            bot.MoveZ(restorePos.Z);
                            FailIfAborted();
                        }
                        
                    }
                }
            }
            finally
            {
                // Puts the view back into editing whether the run finished, returned early or
                // threw.
                IsNotWashing = true;
                IsEditing = true;
                // With washing without a probe enabled, pressure returns to 0 mbar after every
                // run; otherwise it stays as the last step set it, unless a cancel released it.
                if (ShouldWashingWithoutProbeBeEnabled) {
                    pctrl.SetPressure(Shared.Units.Pressure.FromMillibar(0));
                }
                
                // After a cancel the tool stays open; otherwise the argument, when it is a
                // WashUtensil, is hidden on the main thread.
                if (!aborted)
                {
                    MainThread.Run(() =>
                    {
                        (o as WashUtensil)?.Hide();
                    });
                }
            }

            return null;
        }

        /// <summary>
        /// Reads cancelAction once into a local, so a concurrent swap by Wash cannot turn it null
        /// between the check and the call. It sets aborted and runs the current phase's stop
        /// action; the blocking call in Wash then returns and FailIfAborted throws. The argument is
        /// not used.
        /// </summary>
        internal void CancelWash(object o)
        {
            Action canceler = cancelAction;
            if (canceler != null)
            {
                aborted = true;
                cancelAction = null;
                canceler();
            }
        }

        /// <summary>
        /// Called after each blocking bot call in Wash. With washing without a probe enabled, it
        /// fully retracts the bot before throwing, so the tip leaves the well; the BotException
        /// then passes through Wash's finally block.
        /// </summary>
        private void FailIfAborted()
        {
            if (aborted)
            {
                if (ShouldWashingWithoutProbeBeEnabled)
                {
                    BotChauffeur.FullyRetract(deviceManager.Bot);
                }
                throw new BotException("Aborted due to user request.");
            }
        }

        private void Worktable_OnPlateChanged(object sender, PlateChangedEventArgs args)
        {
            PlateChanged(args.Location, args.Plate);
        }

        /// <summary>
        /// Asks every step to rebind to the new plate and collects the indices of steps that
        /// cannot. The loop runs backwards, so the list is in descending order and removing each
        /// index in turn leaves the remaining ones valid; for example, with invalid steps 4 and 1,
        /// removing 4 first does not shift 1. Removal runs through the application dispatcher, the
        /// thread that owns the bound collection.
        /// </summary>
        private void PlateChanged(PlateLocation plateLocation, IPlate newPlate)
        {
            List<int> invalidSteps = new List<int>(WashSequence.Count);
            for (int i = WashSequence.Count - 1; i >= 0; i--)
            {
                if (!WashSequence[i].ExchangePlate(plateLocation, newPlate))
                {
                    invalidSteps.Add(i);
                }
            }

            if (invalidSteps.Count > 0)
            {
                Application.Current.Dispatcher.Invoke(() => {
                    for (int a = 0; a < invalidSteps.Count; a++)
                    {
                        WashSequence.RemoveAt(invalidSteps[a]);
                    }
                });
            }
        }

        /// <summary>
        /// Only reference equality with the left plate gives Left; any other plate, including one
        /// on neither side, is reported as Right.
        /// </summary>
        private PlateLocation GetPlateLocation(IWashPlate p)
        {
            return Worktable.LeftPlate != p ? PlateLocation.Right : PlateLocation.Left;
        }

        /// <summary>
        /// Resolves drag data into a step: an existing WashStep is returned as is, and a well
        /// becomes a new step with the defaults of 0 mbar and 30 s. The plate comes from
        /// plateObject when it is a wash plate, otherwise from a search of the left and then the
        /// right plate; returns false when neither gives a step.
        /// </summary>
        internal bool TryGetWashStep(object dragData, object plateObject, out WashStep startDragStep)
        {
            startDragStep = dragData as WashStep;
            if (startDragStep != null)
            {
                return true;
            }

            IWashWell well = dragData as IWashWell;
            startDragStep = null;
            if (well == null)
            {
                return false;
            }
            IWashPlate plate = plateObject as IWashPlate;
            PlateLocation plateLocation;
            if (plate == null)
            {
                if (!TryFindPlateContaining(well, out plate, out plateLocation))
                {
                    return false;
                }
            } else
            {
                plateLocation = GetPlateLocation(plate);
            }
            startDragStep = new WashStep(well, plate, plateLocation);

            return true;
        }

        /// <summary>
        /// Left is checked before right, so a well contained in both sets is attributed to the left
        /// plate.
        /// </summary>
        private bool TryFindPlateContaining(IWashWell well, out IWashPlate plate, out PlateLocation plateLocation)
        {
            plate = Worktable.LeftPlate as IWashPlate;
            if (plate != null && plate.WashWellSet.Contains(well))
            {
                plateLocation = PlateLocation.Left;
                return true;
            }
            plate = Worktable.RightPlate as IWashPlate;
            if (plate != null && plate.WashWellSet.Contains(well))
            {
                plateLocation = PlateLocation.Right;
                return true;
            }

            plateLocation = PlateLocation.Unknown;
            plate = null;
            return false;
        }

        /// <summary>
        /// One wash stop: a well on a plate at a worktable location, with pressure and dwell time,
        /// plus flags that the editor uses for dragging and for showing the wash in progress.
        /// </summary>
        public class WashStep : INotifyPropertyChanged
        {

            private IWashWell well;
            private bool detached;
            private bool isDragDummy;
            private PlateLocation plateLocation;
            private bool isWashing;

            /// <summary>
            /// Default used for drag-created steps: 0 mbar for 30 s.
            /// </summary>
            public WashStep(IWashWell well, IWashPlate plate, PlateLocation plateLocation)
            : this(new QuantifiedValuePressure("Pressure", Shared.Units.Pressure.FromMillibar(0), default(SynchStrategies)),
                 new QuantifiedValueTime("Duration", Time.FromSeconds(30), default(SynchStrategies)), well, plate, plateLocation)
            {
            }
            public WashStep(QuantifiedValuePressure pressure, QuantifiedValueTime duration, IWashWell well, IWashPlate plate, PlateLocation plateLocation)
            {
                Pressure = pressure;
                Duration = duration;
                this.well = well;
                Plate = plate;
                this.plateLocation = plateLocation;
            }

            /// <summary>
            /// Setting the well raises a change for SelectedWell, the display text derived from it.
            /// </summary>
            public IWashWell Well
            {
                get => well;
                set
                {
                    well = value;
                    NotifyPropertyChanged(nameof(SelectedWell));
                }
            }

            /// <summary>
            /// For example, a well whose UIName is "C4" at the right location reads "C4(Right)",
            /// and a null well reads "unknown(Right)".
            /// </summary>
            public string SelectedWell => $"{well?.UIName ?? "unknown"}({plateLocation})";

            public bool Detached
            {
                get => detached;
                set
                {
                    if (Equals(detached, value))
                    {
                        return;
                    }
                    detached = value;
                    NotifyPropertyChanged();
                }
            }

            public bool IsDragDummy
            {
                get => isDragDummy;
                set
                {
                    if (Equals(isDragDummy, value))
                    {
                        return;
                    }
                    isDragDummy = value;
                    NotifyPropertyChanged();
                }
            }

            public bool IsWashing
            {
                get => isWashing;
                set
                {
                    if (Equals(isWashing, value))
                    {
                        return;
                    }
                    isWashing = value;
                    NotifyPropertyChanged();
                }
            }

            public IWashPlate Plate { get; private set; }
            public QuantifiedValuePressure Pressure { get; }
            public QuantifiedValueTime Duration { get; }
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The copy is given the same Pressure and Duration objects and keeps the current well,
            /// plate and location.
            /// </summary>
            public WashStep Clone()
            {
                return new WashStep(Pressure, Duration, well, Plate, plateLocation);
            }

            private void NotifyPropertyChanged([CallerMemberName] string name = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            /// <summary>
            /// True means the step stays; false means the caller removes it.
            /// </summary>
            internal bool ExchangePlate(PlateLocation plateLocation, IPlate newPlate)
            {
                if (this.plateLocation != plateLocation)
                {
                    // this step is not subject to exchange
                    return true;
                }

                // A wash plate with the same name rebinds the step. The well is remapped through
                // IsMergedFrom; when no well matches, false is returned so the caller removes it.
                // A null or non-wash plate marks the step Unknown and returns false, so the caller
                // removes it.
                if (newPlate is IWashPlate wp && Plate.Name == newPlate.Name)
                {
                    Plate = wp;
                    // Setting Well here also refreshes SelectedWell.
                    Well = wp.WashWellSet.FirstOrDefault(w => w.IsMergedFrom(well));
                    return Well != null;
                }

                // well not found - let's destroy this step
                this.plateLocation = PlateLocation.Unknown;
                return false;
            }
        }
    }
}
