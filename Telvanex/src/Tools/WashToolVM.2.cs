/*
 * Holds an editable, ordered list of wash steps, each pairing a well on a worktable plate with a
 * pressure and a duration, and runs them on the bot when WashCmd executes. Wash walks the list
 * under a bot lock: for each step it moves to travel height, goes over the well, sets the
 * pressure, lowers, and waits. CancelWash interrupts through the shared cancelAction field, which
 * each phase replaces with the stop action for the motion that is running. It also sets aborted,
 * which FailIfAborted turns into a BotException after the interrupted call returns. Plate swaps on
 * the worktable rebind steps to the new plate or drop them, and TryGetWashStep builds steps from
 * drag-and-drop data.
 */
using System;
using Telvanex.Classes;
using Telvanex.Base.Plates;
using Telvanex.Data.Worktable;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using log4net;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Telvanex.Base.Probes;

namespace Telvanex.Tools
{
    public class WashToolVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by CancelWash and reset at the start of every Wash run; FailIfAborted and the
        /// finally block of Wash read it.
        /// </summary>
        private bool aborted = false;
        private bool isNotWashing = true;
        /// <summary>
        /// Stop action for the current phase of Wash, or null between phases; when it is null,
        /// CancelWash does nothing and the run is not aborted.
        /// </summary>
        private Action cancelAction;
        private readonly DeviceManager deviceManager;
        private bool isEditing;
        /// <summary>
        /// When true, a wash may run with no probe mounted. An abort fully retracts the bot,
        /// RestorePos skips the return to the stored XY and Z, and the pressure is set to 0 mbar
        /// when the run ends.
        /// </summary>
        internal bool ShouldWashingWithoutProbeBeEnabled = false;

        public WashToolVM(DeviceManager deviceManager, Worktable.Worktable worktable, bool shouldWashingWithoutProbeBeEnabled)
        {
            this.deviceManager = deviceManager;
            this.Worktable = worktable;
            ShouldWashingWithoutProbeBeEnabled = shouldWashingWithoutProbeBeEnabled;
            // Wash is given as the command's action and CancelWash as its cancel handler.
            WashCmd = new AfmCmd(null, Wash, CancelWash);
            RemoveElementCmd = new DelegateCommand(Remove);
            WashSequence = new ObservableCollection<WashStep>();
            // The collection was created on the previous line, so it is empty here and editing
            // always starts enabled.
            if (WashSequence.Count == 0)
            {
                IsEditing = true;
            }
            RestorePos = false;
            IsNotWashing = true;
            // Lets steps follow a plate swap; see PlateChanged.
            this.Worktable.OnPlateChanged += Worktable_OnPlateChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public AfmCmd WashCmd { get; }
        public bool RestorePos { get; set; }
        public ICommand RemoveElementCmd { get; }

        public bool IsNotWashing
        {
            get { return isNotWashing; }
            // Setting true does not turn editing back on; Wash does that itself in its finally
            // block.
            private set
            {
                isNotWashing = value;
                if (!isNotWashing) //If wash process starts, disable edit mode
                {
                    IsEditing = false;
                }
                NotifyPropertyChanged(nameof(IsNotWashing));
            }
        }

        public bool IsEditing
        {
            get => isEditing;
            set
            {
                // Skips redundant change notifications to bound views.
                if (Equals(isEditing, value))
                {
                    return;
                }
                isEditing = value;
                NotifyPropertyChanged(nameof(IsEditing));
            }
        }

        /// <summary>
        /// Fixed wells on the right plate. Each is a 9 mm circle with a UI point and a plate
        /// position in millimetres; columns 2 and 4 sit at 50.5 and 104.5 mm in every row.
        /// </summary>
        UserPlateWashWell C2well;
        UserPlateWashWell C4well;
        UserPlateWashWell B2well;
        UserPlateWashWell B4well;
        UserPlateWashWell A1well;
        UserPlateWashWell A2well;
        UserPlateWashWell A3well;
        UserPlateWashWell A4well;
        /// <summary>
        /// Rebuilt on each call so the wells carry the name of whatever plate is currently on the
        /// right.
        /// </summary>
        private void InitializeWashWells()
        {
            C2well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9), Length.FromMillimeter(9))), "C2", new System.Windows.Point(46, 65), new PlatePos2D(Length.FromMillimeter(50.5), Length.FromMillimeter(15.8)));
            C4well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9), Length.FromMillimeter(9))), "C4", new System.Windows.Point(100, 65), new PlatePos2D(Length.FromMillimeter(104.5), Length.FromMillimeter(15.8)));
            B2well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9), Length.FromMillimeter(9))), "B2", new System.Windows.Point(46, 38), new PlatePos2D(Length.FromMillimeter(50.5), Length.FromMillimeter(42.8)));
            B4well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9), Length.FromMillimeter(9))), "B4", new System.Windows.Point(100, 38), new PlatePos2D(Length.FromMillimeter(104.5), Length.FromMillimeter(42.8)));
            A1well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9), Length.FromMillimeter(9))), "A1", new System.Windows.Point(19, 11), new PlatePos2D(Length.FromMillimeter(23.5), Length.FromMillimeter(69.8)));
            A2well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9), Length.FromMillimeter(9))), "A2", new System.Windows.Point(46, 11), new PlatePos2D(Length.FromMillimeter(50.5), Length.FromMillimeter(69.8)));
            A3well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9), Length.FromMillimeter(9))), "A3", new System.Windows.Point(73, 11), new PlatePos2D(Length.FromMillimeter(77.5), Length.FromMillimeter(69.8)));
            A4well = new UserPlateWashWell(Worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9), Length.FromMillimeter(9))), "A4", new System.Windows.Point(100, 11), new PlatePos2D(Length.FromMillimeter(104.5), Length.FromMillimeter(69.8)));
        }
        /// <summary>
        /// Replaces any existing sequence with five steps on the right plate, in the order C4, B4,
        /// A4, C2, B2, each at 0 mbar for 10 s.
        /// </summary>
        public void AddTipWashingSteps()
        {
            InitializeWashWells();
            WashSequence.Clear();
            WashSequence.Add(new WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)), new QuantifiedValueTime("Duration", Time.FromSeconds(10)), C4well, Worktable.RightPlate as IWashPlate, PlateLocation.Right));
            WashSequence.Add(new WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)), new QuantifiedValueTime("Duration", Time.FromSeconds(10)), B4well, Worktable.RightPlate as IWashPlate, PlateLocation.Right));
            WashSequence.Add(new WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)), new QuantifiedValueTime("Duration", Time.FromSeconds(10)), A4well, Worktable.RightPlate as IWashPlate, PlateLocation.Right));
            WashSequence.Add(new WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)), new QuantifiedValueTime("Duration", Time.FromSeconds(10)), C2well, Worktable.RightPlate as IWashPlate, PlateLocation.Right));
            WashSequence.Add(new WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)), new QuantifiedValueTime("Duration", Time.FromSeconds(10)), B2well, Worktable.RightPlate as IWashPlate, PlateLocation.Right));
        }

        public ObservableCollection<WashStep> WashSequence { get; }

        public Worktable.Worktable Worktable { get; }

        internal void Cleanup()
        {
            // Clears the error state kept by WashCmd.
            WashCmd.ResetError();
        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void Remove(object o)
        {
            // The command parameter must be a WashStep, or the cast throws. Remove takes out the
            // first matching entry and ignores one that is absent.
            var washSequenceEntry = (WashStep)o;
            WashSequence.Remove(washSequenceEntry);
        }
        
        /// <summary>
        /// Runs every step in list order and returns null when it finishes. Failures and aborts
        /// surface as BotException, and the finally block restores the UI state on every path.
        /// </summary>
        private IResult Wash(object o)
        {
            // Resets state so a cancel from an earlier run cannot abort this one.
            aborted = false;
            cancelAction = null;
            // Lets a cancel cut the per-step wait short. It is set only together with aborted, so
            // the run stops right after the wait returns.
            ManualResetEventSlim sleepEvent = new ManualResetEventSlim(false);
            var pctrl = deviceManager.PressureController;
            var bot = deviceManager.Bot;
            var wt = Worktable;

            // Disable wash UI controls.
            IsNotWashing = false;
            // Enable editing afterwards, see property IsNotWashing.

            try
            {
                // An empty sequence returns before any device call, but the finally block still
                // runs.
                if (!WashSequence.Any())
                {
                    return null;
                }

                deviceManager.EnsureBotAxesAreReady();

                // Without a probe, the run is refused unless the no-probe mode was enabled in the
                // constructor.
                if (!bot.IsProbePresent() && !ShouldWashingWithoutProbeBeEnabled)
                {
                    throw new BotException("Wash run is forbidden when no probe is mounted");
                }

                // Store initial position.
                var origCurrentStagePos = bot.GetCurrentStagePos();

                // Holds the bot for the whole loop and the position restore; the using block
                // releases it on both success and exception.
                using (bot.Lock(WashCmd))
                {
                    foreach (var entry in WashSequence)
                    {
                        entry.IsWashing = true;

                        var plate = entry.Plate;
                        var washPosition = entry.Well.WashPosition;

                        // Every plate except a probe plate must contain the wash position in its
                        // sample area, so the tip is never sent outside the plate.
                        if (!(plate is ProbePlate) && !plate.IsPointInSampleArea(washPosition))
                        {
                            throw new BotException("Selected well position is out of bounds");
                        }

                        // A fresh token source for each step; cancelling during the travel-height
                        // move cancels this token.
                        var cts = new CancellationTokenSource();
                        cancelAction = cts.Cancel;

                        // Move to travel height.
                        BotChauffeur.ToTravelHeight(bot, Worktable, cts.Token);
                        FailIfAborted();

                        // Move probe plus well pos over well.
                        var absolutePosition = wt.GetAbsolutePosition(plate, washPosition);
                        // Only the X and Y axes move in this phase, so a cancel stops just those.
                        cancelAction = () =>
                        {
                            bot.StopMoveX();
                            bot.StopMoveY();
                        };
                        BotChauffeur.TipToXYUsingBottomCameraPosition(bot, Worktable, absolutePosition);
                        FailIfAborted();

                        // Apply pressure.
                        pctrl.SetPressure(entry.Pressure.QuantifiedValue);

                        // Move down.
                        var z = plate.GetHeightFromPos(washPosition) + Length.FromMillimeter(2);
                        // Pressure is applied before lowering. The target height is the plate
                        // height at the well plus 2 mm, measured above the plate holder level; for
                        // example, a height of 10 mm gives PlateHolderLevel + 12 mm. A cancel
                        // during the descent releases the pressure and stops Z.
                        cancelAction = () =>
                        {
                            pctrl.ReleasePressure();
                            bot.StopMoveZ();
                        };
                        bot.MoveZ(wt.PlateHolderLevel + z);
                        FailIfAborted();

                        // During the dwell, a cancel releases the pressure and sets the event so
                        // Wait returns early. A 10 s duration waits up to 10000 ms. After a normal
                        // wait, the pressure stays at this step's value until the next step sets
                        // its own.
                        cancelAction = () =>
                        {
                            pctrl.ReleasePressure();
                            sleepEvent.Set();
                        };
                        // Wait for the container to be washed with pressure.
                        sleepEvent.Wait((int)entry.Duration.QuantifiedValue.ToMilliseconds());
                        FailIfAborted();

                        // Clearing the action means a cancel between steps has no effect until the
                        // next step installs its token's Cancel.
                        cancelAction = null;
                        entry.IsWashing = false;
                    }
                    
                    

                    // The bot retracts first, then moves in XY, and lowers to the stored Z last,
                    // so it descends only once it is over the starting point.
                    if (RestorePos)
                    {

                        cancelAction = bot.StopMoveZ;
                        BotChauffeur.FullyRetract(bot);
                        FailIfAborted();
                        if (!ShouldWashingWithoutProbeBeEnabled) { 
                            cancelAction = () =>
                            {
                                bot.StopMoveX();
                                bot.StopMoveY();
                            };
                            bot.MoveXY(origCurrentStagePos);
                            FailIfAborted();
                            cancelAction = bot.StopMoveZ;
                            bot.MoveZ(origCurrentStagePos.Z);
                            FailIfAborted();
                        }
                    }
                }


                return null;
            }
            finally
            {
                // Restore UI controls.
                IsNotWashing = true;
                IsEditing = true;
                // In no-probe mode, the pressure is zeroed here whether the run finished, failed
                // or was aborted.
                if (ShouldWashingWithoutProbeBeEnabled)
                {
                    pctrl.SetPressure(Pressure.FromMillibar(0));
                }
                // The utensil passed as the command parameter is hidden on the main thread only
                // after an unaborted run. Any parameter that is not a WashUtensil is ignored.
                if (!aborted)
                {
                    MainThread.Run(() =>
                    {
                        (o as WashUtensil)?.Hide();
                    });
                }
            }
        }

        /// <summary>
        /// The field is copied into a local first so that a reassignment from the wash thread
        /// between the check and the call cannot make it null. Clearing the field makes a second
        /// cancel a no-op. aborted is set before the action runs, so the FailIfAborted call after
        /// the interrupted step throws.
        /// </summary>
        internal void CancelWash(object o)
        {
            var cancelActionPlaceholder = cancelAction;
            if (cancelActionPlaceholder != null)
            {
                aborted = true;
                cancelAction = null;
                cancelActionPlaceholder.Invoke();
            }
        }

        /// <summary>
        /// In no-probe mode, the bot is fully retracted before throwing.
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

        void Worktable_OnPlateChanged(object sender, PlateChangedEventArgs args)
        {
            PlateChanged(args.Location, args.Plate);
        }

        /// <summary>
        /// Asks every step to move to the new plate and collects the indices of steps that cannot.
        /// The backward loop stores the indices in descending order, so removing them in that order
        /// keeps the remaining ones valid. For example, with invalid steps at 4 and 1, index 4 is
        /// removed first, then 1. Removal is marshalled to the UI thread because the collection is
        /// bound to the view.
        /// </summary>
        void PlateChanged(PlateLocation plateLocation, IPlate newPlate)
        {
            var invalidSteps = new System.Collections.Generic.List<int>(WashSequence.Count);
            for (var i = WashSequence.Count - 1; i >= 0; i--)
            {
                if (!WashSequence[i].ExchangePlate(plateLocation, newPlate))
                {
                    invalidSteps.Add(i);
                }
            }

            if (invalidSteps.Count > 0)
            {
                // Making the ViewModel dependent on Dispatchers to get around UI actions
                // being only allowed in the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    for (var i = 0; i < invalidSteps.Count; i++)
                    {
                        WashSequence.RemoveAt(invalidSteps[i]);
                    }
                });
            }
        }

        private Worktable.PlateLocation GetPlateLocation(IWashPlate p)
        {
            // Any plate that is not the left plate, including null, maps to Right.
            return Worktable.LeftPlate != p
                ? PlateLocation.Right
                : PlateLocation.Left;
        }

        /// <summary>
        /// Drag data that is already a WashStep is returned as it is. A well becomes a new step
        /// with the default 0 mbar for 30 s, using the given plate or, failing that, the plate
        /// found to contain the well. The method returns false only when neither gives a plate.
        /// </summary>
        internal bool TryGetWashStep(object dragData, object plateObject, out WashStep startDragStep)
        {
            startDragStep = dragData as WashStep;
            if (startDragStep != null)
            {
                return true;
            }

            // The drag data will be a well if the drag data setting was postponed to
            // implement dragging a dummy wash step.
            var well = dragData as IWashWell;
            Worktable.PlateLocation plateLocation;
            startDragStep = null;
            if (well == null)
            {
                return false;
            }

            var plate = plateObject as IWashPlate;
            if (plate == null)
            {
                // No direct plate object. This will be the case when starting a drag near to
                // the border of a well, but this happens so often that the plate needs to get
                // evaluated. In _any_case_ the given well is assumed.
                if (!TryFindPlateContaining(well, out plate, out plateLocation))
                {
                    return false;
                }
            }
            else
            {
                // Critical: There is no relation between the given well and the wash well instances
                // inside the plate if there are two plates with equal wash well names.
                // This can only get disambiguated by location.
                plateLocation = GetPlateLocation(plate);
            }

            startDragStep = new WashStep(well, plate, plateLocation);
            return true;
        }

        /// <summary>
        /// The left plate is checked first, so a well found in both plates resolves to Left.
        /// </summary>
        private bool TryFindPlateContaining(IWashWell well, out IWashPlate plate, out Worktable.PlateLocation plateLocation)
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
        /// One entry of the wash sequence. It keeps its plate location separately so that a plate
        /// swap can be matched by location rather than by well identity.
        /// </summary>
        public class WashStep : INotifyPropertyChanged
        {
            IWashWell well;
            private bool detached;
            bool isDragDummy;
            /// <summary>
            /// Becomes Unknown once ExchangePlate fails to rebind this step.
            /// </summary>
            Worktable.PlateLocation plateLocation;
            private bool isWashing;

            /// <summary>
            /// Defaults to 0 mbar for 30 s.
            /// </summary>
            public WashStep(IWashWell well, IWashPlate plate, Worktable.PlateLocation plateLocation) : this(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)), new QuantifiedValueTime("Duration", Time.FromSeconds(30)), well, plate, plateLocation) { }
            public WashStep(QuantifiedValuePressure pressure, QuantifiedValueTime duration, IWashWell well, IWashPlate plate, Worktable.PlateLocation plateLocation)
            {
                Pressure = pressure;
                Duration = duration;
                this.well = well;
                Plate = plate;
                this.plateLocation = plateLocation;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The setter notifies SelectedWell, because that display string is built from the
            /// well.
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
            /// For example, "A4(Right)", or "unknown(Left)" when there is no well.
            /// </summary>
            public string SelectedWell => $"{(well != null ? well.UIName : "unknown")}({plateLocation})";
            public bool Detached
            {
                get => detached;
                set
                {
                    if (object.Equals(detached, value))
                    { // Avoid useless recursion.
                        return;
                    }
                    detached = value;
                    NotifyPropertyChanged(nameof(Detached));
                }
            }
            public bool IsDragDummy
            {
                get => isDragDummy; 
                set
                {
                    if (object.Equals(isDragDummy, value))
                    { // Avoid useless recursion.
                        return;
                    }
                    isDragDummy = value;
                    NotifyPropertyChanged(nameof(IsDragDummy));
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
                    NotifyPropertyChanged(nameof(IsWashing));
                }
            }
            public IWashPlate Plate { get; private set; }
            public QuantifiedValuePressure Pressure { get; }
            public QuantifiedValueTime Duration { get; }
            /// <summary>
            /// The copy holds the same Pressure and Duration instances, not new ones.
            /// </summary>
            public WashStep Clone()
            {
                return new WashStep(Pressure, Duration, well, Plate, plateLocation);
            }

            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            /// <summary>
            /// Steps at other locations are left unchanged and report true. A step at the swapped
            /// location keeps its place only if the new plate is a wash plate with the same name as
            /// the old one. Otherwise it is marked Unknown and returns false, and PlateChanged then
            /// removes it.
            /// </summary>
            internal bool ExchangePlate(Worktable.PlateLocation plateLocation, IPlate newPlate)
            {
                if (this.plateLocation != plateLocation)
                {
                    return true;
                }

                var wp = newPlate as IWashPlate;
                if (wp != null && Plate.Name == newPlate.Name)
                {
                    Plate = wp;
                    // Takes the first well of the new plate that IsMergedFrom the old well; if
                    // none matches, Well becomes null and SelectedWell shows "unknown".
                    Well = wp.WashWellSet.FirstOrDefault(w => w.IsMergedFrom(well));
                    return true;
                }

                this.plateLocation = PlateLocation.Unknown;
                return false;
            }
        }
    }
}
