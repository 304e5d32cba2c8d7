namespace Telvanex.Actions.InitializeHardware
{
    /// <summary>
    /// Moves the axes to their hard stops (after the operator's confirmation) unless
    /// <see cref="ReadHwState"/> found them initialized.
    /// </summary>
    public class HardstopInit : InteractiveAction
    {
        private readonly HardstopStateInfo stateInfo;
        private string backDescriptionHeader;

        public HardstopInit(HardstopStateInfo stateInfo) : base("Initialize Axes")
        {
            this.stateInfo = stateInfo;
            ShowOkButton = true;
        }

        /// <summary>
        /// Heading of the view shown while the operator confirms the initialization.
        /// </summary>
        public string BackDescriptionHeader
        {
            get { return backDescriptionHeader; }
            private set { backDescriptionHeader = value; NotifyPropertyChanged(); }
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = stateInfo.AxesInitialized ? "The axes are initialized." : "The axes move to their hard stops.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            if (stateInfo.AxesInitialized)
            {
                return;
            }

            BackDescriptionHeader = "Remove all objects from the worktable and close the lid. The stage and the head will move over their full range.";
            // PerformAction runs on the thread pool, so the view is built on the UI thread.
            var view = System.Windows.Application.Current.Dispatcher.Invoke(() => new HardstopInitDescription { DataContext = this });
            AskUser("Start", view);
            CurrentState = "Initializing the axes...";
            e.DeviceManager.Bot.InitializeStage();
            stateInfo.AxesInitialized = true;
            CurrentState = "The axes are initialized.";
        }
    }
}
