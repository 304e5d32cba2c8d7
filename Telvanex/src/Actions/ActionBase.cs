using System;
using System.Linq;
using Telvanex.Controls;
using Telvanex.Data.Entities;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Actions
{
    /// <summary>
    /// Base of every action card. The card runs DoPrepareUI, then DoPrepareBusyUI, then Execute,
    /// then End. Setters of bound state raise PropertyChanged so the card updates.
    /// </summary>
    public abstract class ActionBase : System.ComponentModel.INotifyPropertyChanged
    {
        protected ActionBase(string name)
        {
            Name = name;
            // New cards show an enabled button labelled OK until a derived action changes this.
            OkButtonString = "OK";
            showOkButton = true;
            isOkButtonEnabled = true;
        }

        protected enum ProgressType
        {
            None,
            Normal,
            Infinity,
            Countdown
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private bool isAvailable = true;
        private string currentState;
        /// <summary>
        /// Start of the countdown measurement in DateTime ticks; 0 means no start has been
        /// recorded.
        /// </summary>
        private long startTime;
        private Telvanex.Controls.CountdownTimer countdown;
        private Environment environment;
        private bool showOkButton;
        private bool isOkButtonEnabled;
        private string buttonToolTip;
        protected bool isActive;
        private bool isReady;
        private object description;
        private bool isBusy;
        private Telvanex.Devices.ManualDelegateCommand cancelCmd;
        private bool unloadedUi;
        private bool doShowProgress;
        private bool doShowInifinityProgress;
        private double progressPercentage;
        private uint progressMax;
        private uint progress;

        public string OkButtonString { get; protected set; }

        /// <summary>The command that is called after the User clicked Execute or equivalent triggered HotKey.</summary>
        public System.Windows.Input.ICommand ExecuteCmd { get; set; }

        /// <summary>
        /// Command containing the to be execution command.
        /// Hides methods CanExecute(), Execute() and CanExecuteChanged of ICommand; instead adds according methods with descriptive names.
        /// </summary>
        public Telvanex.Devices.SwitchDelegateCommand RequestExecutionCmd { get; set; }

        /// <summary>The command that is called after the User clicked Skip or equivalent triggered HotKey.</summary>
        public System.Windows.Input.ICommand SkipCmd { get; set; }

        /// <summary>The unique identifier of this action (camera focus is "Camera Focus", ...)</summary>
        public string Name { get; }
        
        public uint SequenceNumber { get; set; }

        /// <summary>The description that is shown in the header of the action card.</summary>
        public string CurrentState
        {
            get
            {
                return currentState;
            }
            set
            {
                currentState = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsRepeatable { get; protected set; }

        public bool ShowOkButton
        {
            get
            {
                return showOkButton;
            }
            set
            {
                showOkButton = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsOkButtonEnabled
        {
            get
            {
                return isOkButtonEnabled;
            }
            set
            {
                isOkButtonEnabled = value;
                NotifyPropertyChanged();
            }
        }

        public string ButtonToolTip
        {
            get
            {
                return buttonToolTip;
            }
            set
            {
                buttonToolTip = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Can this action be Executed, i.e. did the user click on the Action name.</summary>
        public bool IsActive
        {
            get
            {
                return isActive;
            }

            set
            {
                // Equal values return early, so no change notification is raised.
                if (isActive == value)
                    return;
                isActive = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsEnabled
        {
            get
            {
                return isReady && isAvailable;
            }
        }

        /// <summary>
        /// Is the Action ready to be executed, is it Enabled (bound to IsEnabled), i.e. the User can click on the Action name or use a HotKey?
        /// </summary>
        public bool IsReady
        {
            get
            {
                return isReady;
            }

            set
            {
                if (isReady == value)
                    return;
                isReady = value;
                // RequestExecutionCmd must be assigned before IsReady first changes, or this line
                // throws.
                RequestExecutionCmd.Executable = value;
                NotifyPropertyChanged();
                // IsEnabled is derived from isReady and isAvailable, so both setters must announce
                // it as well.
                NotifyPropertyChanged(nameof(this.IsEnabled));
            }
        }

        public bool IsAvailable
        {
            get
            {
                return isAvailable;
            }
            private set
            {
                if (isAvailable == value)
                    return;

                isAvailable = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(this.IsEnabled));
            }
        }

        /// <summary>The detailed description of the action, in the expandable part of the action card.</summary>
        public object Description
        {
            get
            {
                return description;
            }

            protected set
            {
                description = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            protected set { isBusy = value; NotifyPropertyChanged(); }
        }

        public bool SupportsCancellation { get; protected set; }

        public bool IsSkippable { get; protected set; }

        public bool RepeatThisAction { get; protected set; }

        public Telvanex.Devices.ManualDelegateCommand CancelCmd
        {
            get
            {
                return cancelCmd;
            }

            protected set
            {
                cancelCmd = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Prepare the IsBusy view model, then call PrepareBusyUI, which is overridden in most derived classes.
        /// Avoids accumulation of canceled tasks, because in Execute() IsBusy is set to false in a finally block.
        /// In that release of IsBusy some tasks may not have been started or finished, which causes trouble registering PropertyChanged.
        /// Not really a trouble when the BusyScreenPresenter is unloaded.
        /// </summary>
        public void DoPrepareBusyUI(Environment e)
        {
            // IsBusy is set before the override runs. If PrepareBusyUI throws, IsBusy is only
            // cleared and the exception goes no further.
            IsBusy = true;
            try
            {
                PrepareBusyUI(e);
            }
            catch
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Prepare progress bars and countdowns here.
        /// Called every time after clicking Execute(). Does *NOT* modify the IsBusy view model.
        /// </summary>
        protected virtual void PrepareBusyUI(Environment e) { }

        /// <summary>Executes an action. Called after clicking Execute().</summary>
        public void Execute(Environment e)
        {
            // An unavailable action returns without running PerformAction.
            if (!IsAvailable)
            {
                IsBusy = false;
                return;
            }

            try
            {
                PerformAction(e); // the action-specific logic
            }
            finally
            {
                // Cleared whether PerformAction returns or throws; an exception still reaches the
                // caller.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Call the derived function if the action is available.
        /// Resets the unloadedUi variable to false.
        /// </summary>
        public void DoPrepareUI(Environment e)
        {
            if (!IsAvailable)
                return;

            // Re-arms End, so the next End resets the UI again.
            unloadedUi = false;
            PrepareUI(e);
        }

        /// <summary>Reset the UI elements, such that independent of an Execute() method, a new UI element does not interfer with old ones.</summary>
        public void End(Environment e)
        {
            // End resets at most once per DoPrepareUI; later calls return here.
            if (unloadedUi)
                return;

            // ProgressType.None also zeroes progress and disposes the countdown.
            SetProgressType(ProgressType.None);
            ResetUI(e);
            unloadedUi = true;
        }

        /// <summary>Disable the action, sets the "IsAvailable" variable to false, but does not reset the UI elements.</summary>
        public void Disable()
        {
            IsAvailable = false;
        }

        /// <summary>Enable the action, sets the "IsAvailable" variable to true, but does not reset the UI elements.</summary>
        public void Enable()
        {
            IsAvailable = true;
        }

        // runs before busy screen
        // set ui elements
        // prepare Countdown, Progressbar
        // set Description elements with default values
        /// <summary>
        /// Prepare all UI elements that are supposed to interact with the actions functionality
        /// before the busy screen comes up. This avoids accessing non-existant logical elements
        /// from the action, such that XAML binding does not interfer.
        /// </summary>
        protected virtual void PrepareUI(Environment e)
        {
            // Replaces Description and clears CurrentState, so overrides that set their own
            // Description must do so after calling base.
            Description = new DefaultDescription();
            environment = e;
            CurrentState = null;
        }
        // performs the action
        protected virtual void PerformAction(Environment e) { }

        // restores the ui to a reusable initial state
        /// <summary>
        /// Return all UI and logical elements to their initial state. 
        /// </summary>
        protected virtual void ResetUI(Environment e) { }

        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public bool DoShowProgress
        {
            get { return doShowProgress; }
            set { doShowProgress = value; NotifyPropertyChanged(); }
        }
        public bool DoShowInfinityProgress
        {
            get { return doShowInifinityProgress; }
            private set { doShowInifinityProgress = value; NotifyPropertyChanged(); }
        }
        public double ProgressPercentage
        {
            get { return progressPercentage; }
            set { progressPercentage = value; NotifyPropertyChanged(); }
        }
        public Telvanex.Controls.CountdownTimer Countdown
        {
            get { return countdown; }
            set
            {
                // Assigning the same timer returns early, so a timer still in use is not disposed.
                if (object.Equals(countdown, value))
                {
                    return;
                }
                // The previous timer is disposed before it is replaced; assigning null disposes it
                // too.
                countdown?.Dispose();
                countdown = value;
                NotifyPropertyChanged();
            }
        }

        protected void SetProgressType(ProgressType type)
        {
            switch (type)
            {
                case ProgressType.None:
                    DoShowProgress = DoShowInfinityProgress = false;
                    ResetProgress();
                    break;
                case ProgressType.Infinity:
                    DoShowProgress = false;
                    DoShowInfinityProgress = true;
                    break;
                case ProgressType.Normal:
                    DoShowProgress = true;
                    DoShowInfinityProgress = false;
                    break;
                case ProgressType.Countdown:
                    DoShowProgress = true;
                    DoShowInfinityProgress = false;
                    // Each switch to Countdown creates a new timer; the Countdown setter disposes
                    // the old one.
                    Countdown = new Telvanex.Controls.CountdownTimer(TimeSpan.FromSeconds(1));
                    break;
                default:
                    break;
            }
        }

        protected void SetProgressMax(uint progressMax)
        {
            this.progressMax = progressMax;
            // The percentage is updated before the countdown, on every progress change.
            SetPercentage();
            UpdateCountdown();
        }

        protected void SetProgress(uint progress)
        {
            this.progress = progress;
            SetPercentage();
            UpdateCountdown();
        }

        private void ResetProgress()
        {
            // progressMax is kept, so a later SetProgress still divides by the last total.
            progress = 0;
            startTime = 0;
            Countdown = null;
        }

        private void SetPercentage()
        {
            // A total of 0 shows 0 % instead of dividing by zero.
            if (progressMax == 0)
            {
                ProgressPercentage = 0.0;
                return;
            }
            if (progress == 0)
            {
                ProgressPercentage = 0.0;
                return;
            }
            // Clamped at 100. For example, 3 of 4 gives 75.0, and 6 of 4 gives 100.0.
            ProgressPercentage = 100.0 * Math.Min(1.0, (double)progress / (double)progressMax);
        }

        private void UpdateCountdown()
        {
            if (countdown == null)
            {
                return;
            }
            // A total of 0 or 1 gives no rate to extrapolate from, so the countdown is aborted.
            if (progressMax <= 1)
            {
                countdown.AbortTimer(true);
                return;
            }
            var now = DateTime.Now.Ticks;
            if (progress > 0)
            {
                // The start is stamped only by an update with progress 0. If the first update
                // already reports progress, no end time is set.
                if (startTime == 0) // set when progress is still 0
                {
                    return;
                }
                // Linear extrapolation. If 2 of 10 steps took 20 s since start, the end is start +
                // 20 s / 2 * 10 = start + 100 s.
                countdown.SetEnd(new DateTime(startTime + (now - startTime) / progress * progressMax));
            }
            else
            {
                // The first update with progress 0 marks the start of the measurement.
                startTime = now;
            }
        }
    }
}
