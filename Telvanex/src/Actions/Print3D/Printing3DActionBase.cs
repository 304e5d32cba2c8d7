/*
 * Base for interactive actions that run one print job at a time through a PrintManager. PrepareUI
 * copies the devices and helpers from the Environment into fields. On its first call only, it has
 * the subclass create the parameter objects through InitFields and hooks the timeout summary to
 * TimeOutDuration. RunPrintJobAsync copies the current parameter values onto the job, runs it with
 * a new PrintManager, and turns each progress report into progress-bar values and a state line.
 * Cancel reaches that same manager, so it only has an effect while a run is in progress, and
 * PrepareUI must run before any job does.
 */
using System.Threading.Tasks;
using System.Windows;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Classes;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Common part of the actions that run print jobs through the <see cref="PrintManager"/> (3D
    /// printing and mapping): the devices and helpers of the environment, the print parameters
    /// (created by <see cref="InitFields"/> from the settings) and the run of one job.
    /// </summary>
    public abstract class Printing3DActionBase : InteractiveAction
    {
        protected const string LoggingYes = "Yes";
        protected const string LoggingNo = "No";

        protected ToolPool toolPool;
        protected SubstrateNameClass substrateNameClass;
        protected ChamberInfoNew chamberInfo;
        protected SettingsHandler settingsHandler;
        protected DataManager.DataManager dataManager;
        protected DeviceManager deviceManager;
        protected Worktable.Worktable worktable;
        protected bool developmentModeActive;
        protected SoftwareFlavor flavor;
        protected SettingsListVM settingsList;

        /// <summary>
        /// Set by PrepareUI and used later to build a PrintManager for each run.
        /// </summary>
        private Environment environment;
        /// <summary>
        /// Non-null only while RunPrintJobAsync is awaiting a run, which is the window in which
        /// Cancel can stop it.
        /// </summary>
        private PrintManager printManager;
        /// <summary>
        /// Makes InitFields and the event subscription happen once per instance, however often
        /// PrepareUI runs.
        /// </summary>
        private bool areFieldsInitialized;
        private bool should3DViewBePresented = true;
        private string substrateName;
        private string paramSummary;
        private string timeOutSummary;

        protected Printing3DActionBase(string name) : base(name)
        {
            IsRepeatable = true;
        }

        public bool Should3DViewBePresented
        {
            get { return should3DViewBePresented; }
            set { should3DViewBePresented = value; NotifyPropertyChanged(); }
        }

        public string SubstrateName
        {
            get { return substrateName; }
            set { substrateName = value; NotifyPropertyChanged(); }
        }

        public string ParamSummary
        {
            get { return paramSummary; }
            set { paramSummary = value; NotifyPropertyChanged(); }
        }

        public string TimeOutSummary
        {
            get { return timeOutSummary; }
            set { timeOutSummary = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// These stay null until InitFields assigns them. RunPrintJobAsync reads sixteen of them,
        /// so a subclass that leaves one of those unset makes the run throw before it starts.
        /// </summary>
        public QuantifiedValueType<byte> DetectionWindowStandard { get; protected set; }
        public QuantifiedValueType<byte> DetectionWindowStandardIdle { get; protected set; }
        public QuantifiedValueType<byte> MuteAfterStageMotion { get; protected set; }
        public QuantifiedValueType<ushort> TriggerEstimate { get; protected set; }
        public QuantifiedValueVelocity InitialApproachSpeed { get; protected set; }
        public QuantifiedValueDeflection ApproachDetectionThreshold { get; protected set; }
        public QuantifiedValueDeflection ThresholdStandard { get; protected set; }
        public QuantifiedValueDeflection ThresholdStandardIdle { get; protected set; }
        public QuantifiedValueDeflection ThresholdSensitive { get; protected set; }
        public QuantifiedValueDeflection ThresholdSensitiveMax { get; protected set; }
        public QuantifiedValueDeflection ThresholdSensitiveMin { get; protected set; }
        public QuantifiedValueLength InitialRetractDistance { get; protected set; }
        public QuantifiedValueLength PrintRetractDistance { get; protected set; }
        public QuantifiedValueLength SafetyRetractDistance { get; protected set; }
        public QuantifiedValueLength VoxelRetractHeight { get; protected set; }
        public QuantifiedSelectionR<string> RecordLogFiles { get; protected set; }
        public QuantifiedValueTime WaitTimeBeforeApproach { get; protected set; }
        public QuantifiedValueTime TimeOutDuration { get; protected set; }
        public QuantifiedValueTime TipBreathingTimeOutDuration { get; protected set; }
        public ShowMoreInfo ShowAdvancedObjects { get; protected set; }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            environment = e;
            toolPool = e.ToolPool;
            substrateNameClass = e.SubstrateNameClass;
            chamberInfo = e.ChamberInfo;
            settingsHandler = e.Settings;
            dataManager = e.EnvironmentModel.DataManager;
            deviceManager = e.DeviceManager;
            worktable = e.Worktable;
            flavor = e.EnvironmentModel.Flavor;
            // True when the Development flag is among the flavor's flags, whatever other flags are
            // set.
            developmentModeActive = flavor.HasFlag(SoftwareFlavor.Development);
            SubstrateName = substrateNameClass.SubstrateName;

            // The parameters keep the operator's changes while the program runs.
            if (!areFieldsInitialized)
            {
                InitFields();
                // Subscribing inside the guard attaches the handler once. Subscribing on every
                // PrepareUI would run it once more per change for each extra call.
                TimeOutDuration.PropertyChanged += UpdateTimeOutSummary;
                areFieldsInitialized = true;
            }
            // Called on every PrepareUI, not only on changes, so the summary matches the current
            // value after the fields are restored.
            UpdateTimeOutSummary(this, System.EventArgs.Empty);
        }

        protected override void PrepareBusyUI(Environment e)
        {
            base.PrepareBusyUI(e);
            // Each run starts from an empty bar in normal mode.
            SetProgressType(ProgressType.Normal);
            SetProgress(0);
        }

        protected override void ResetUI(Environment e)
        {
            // Hides the bar before the base class resets the rest of the UI.
            SetProgressType(ProgressType.None);
            base.ResetUI(e);
        }

        /// <summary>
        /// Creates the parameters from the settings.
        /// </summary>
        protected abstract void InitFields();

        /// <summary>
        /// Does nothing in this class. A subclass can override it to add its own entries to the
        /// given list.
        /// </summary>
        protected virtual void AddAdvancedParameters(SettingsListVM settingsList)
        {
        }

        /// <summary>
        /// Does nothing in this class. The EventArgs parameter lets one method serve both as the
        /// PropertyChanged handler and as the direct call made in PrepareUI.
        /// </summary>
        protected virtual void UpdateTimeOutSummary(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Stops the job that is running.
        /// </summary>
        public void Cancel()
        {
            // The null check makes this a no-op before a run starts and after one ends.
            printManager?.Cancel();
        }

        /// <summary>
        /// Runs one job with the current parameters and shows its progress.
        /// </summary>
        protected async Task RunPrintJobAsync(PrintJob printJob, PrintLogger printLogger, ProcessTypeEnum processType)
        {
            // Each parameter's value is read here, once, just before the run, so the job carries
            // what the operator entered at that moment.
            printJob.ApproachDetectionThreshold = ApproachDetectionThreshold.QuantifiedValue;
            printJob.InitialApproachSpeed = InitialApproachSpeed.QuantifiedValue;
            printJob.InitialRetractDistance = InitialRetractDistance.QuantifiedValue;
            printJob.PrintRetractDistance = PrintRetractDistance.QuantifiedValue;
            printJob.SafetyRetractDistance = SafetyRetractDistance.QuantifiedValue;
            printJob.DetectionWindowStandard = DetectionWindowStandard.QuantifiedValue;
            printJob.DetectionWindowStandardIdle = DetectionWindowStandardIdle.QuantifiedValue;
            printJob.WaitTimeBeforeApproach = WaitTimeBeforeApproach.QuantifiedValue;
            printJob.VoxelRetractHeight = VoxelRetractHeight.QuantifiedValue;
            printJob.ThresholdStandard = ThresholdStandard.QuantifiedValue;
            printJob.ThresholdStandardIdle = ThresholdStandardIdle.QuantifiedValue;
            printJob.ThresholdSensitive = ThresholdSensitive.QuantifiedValue;
            printJob.ThresholdSensitiveMax = ThresholdSensitiveMax.QuantifiedValue;
            printJob.ThresholdSensitiveMin = ThresholdSensitiveMin.QuantifiedValue;
            printJob.TriggerEstimate = TriggerEstimate.QuantifiedValue;
            printJob.MuteAfterStageMotion = MuteAfterStageMotion.QuantifiedValue;

            // A new manager for every run, stored in the field so Cancel can reach it while
            // PrintAsync is awaited.
            printManager = new PrintManager(environment);
            try
            {
                await printManager.PrintAsync(printJob, printLogger, UpdateProgress, processType);
            }
            finally
            {
                // Runs even when PrintAsync throws, so the manager is always disposed and cleared,
                // and later Cancel calls do nothing.
                printManager.Dispose();
                printManager = null;
            }
        }

        private void UpdateProgress(PrintProgress progress)
        {
            // The maximum is set on every report, before the position, so the bar follows a total
            // that can change during the run.
            SetProgressMax((uint)progress.Count);
            SetProgress((uint)progress.Processed);
            // For example, 12 of 40 processed gives "(12/40): " followed by the current move
            // instruction as a 3D vector.
            CurrentState = $"({progress.Processed}/{progress.Count}): {progress.CurrentMoveInstruction.ToVector3D()}";
        }

        /// <summary>
        /// Shows the parameters (or other content) in a modal dialog. ModalDialogManager refuses to
        /// wait on the UI thread, so the dialog is shown from the thread pool.
        /// </summary>
        protected void ShowConfigDialog(UIElement content, string title)
        {
            var vm = new ModalDialogWithConfirmaton { IsModalDialogTrueEnabled = true };
            // The method returns at once, before the dialog is answered.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => ModalDialogManager.GetInstance().ShowDialog(title, content, vm));
        }
    }
}
