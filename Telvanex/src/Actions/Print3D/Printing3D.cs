/*
 * Runs a job list for 3D printing on a Batch, with this class acting as its job processor.
 * AddFiles turns the dropped paths into batch items. PerformAction resets the time-out and
 * tip-breathing fields from the instrument settings, then blocks until the batch has worked
 * through the list. The batch hands each job to ExecuteAsync, which dispatches by type: an action
 * job runs on a worker thread, a parameter job changes the step's values and fields, and a print
 * job goes through PrintAsync. PrintAsync reads those same fields, so a parameter job affects only
 * the print jobs after it in the same run. PrepareUI must run first, since it sets the environment
 * and hooks ValidateStructure into the collision check.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Classes;
using Telvanex.Classes.Models;
using Telvanex.CollisionChecking;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// The 3D printing step: the operator drops print files (.csv/.txt) and parameter or action
    /// files (.json) into the job list; OK runs the list through the batch, one job after the other.
    /// Parameter jobs change the parameters of the print jobs that follow them.
    /// </summary>
    public class Printing3D : Printing3DActionBase, IJobProcessor<PrintJobBase>
    {
        /// <summary>
        /// CreateTimeOutAction switches on these same constants, so renaming one changes both the
        /// names offered in the settings and the action matched.
        /// </summary>
        private const string CancelAndContinue = "Cancel and continue";
        private const string CancelAndPause = "Cancel and pause";
        private const string TipBreathingYes = "Yes";
        private const string TipBreathingNo = "No";

        private static readonly log4net.ILog logger = LogFactory.GetLogger(typeof(Printing3D));
        /// <summary>
        /// Stays null until the first PrepareUI, which uses it to tell whether the potentiostat
        /// handler is already subscribed.
        /// </summary>
        private Environment environment;
        private bool useTransformation;

        // The time-out and tip-breathing values of the print jobs (see PerformAction and ApplyParameters).
        private string timeOutAction;
        private string tipBreathingTimeOutAction;
        private Pressure tipBreathingNegativePressure;
        private Pressure tipBreathingPositivePressure;
        private Time tipBreathingNegativePressureHoldTime;
        private Time tipBreathingPositivePressureHoldTime;
        /// <summary>
        /// The three tip-breathing limits, which PrintAsync passes to each print job.
        /// </summary>
        private uint tipBreathingMaxConsecutive;
        private uint tipBreathingMaxPerProbe;
        private uint tipBreathingMaxPerPrintList;

        /// <summary>
        /// Set by the view while it removes jobs, so the selection change does not reload the preview.
        /// </summary>
        internal bool deletionInProgress;

        /// <summary>
        /// The time-out actions this step can take; the print settings accept only these names.
        /// </summary>
        static Printing3D()
        {
            // The first array holds the time-out action names and the second the tip-breathing
            // ones.
            Printer3DSettingsV1.SetStaticDisplayNamesOfTimeOutActions(new[] { CancelAndContinue, CancelAndPause }, new[] { TipBreathingNo, TipBreathingYes });
        }

        public Printing3D() : base("3D Printing")
        {
            OkButtonString = "Print";
            // The batch gets the dispatcher of the constructing thread. CurrentDispatcher creates
            // a new one if that thread has none.
            BatchProcessor = new Batch<PrintJobBase>(this, System.Windows.Threading.Dispatcher.CurrentDispatcher);
        }

        public Batch<PrintJobBase> BatchProcessor { get; }

        public TransformationBoxVM Transformation { get; } = new TransformationBoxVM();

        public bool UseTransformation
        {
            get { return useTransformation; }
            set { useTransformation = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Gives false until PrepareUI has set MultiUsedFunctions.
        /// </summary>
        public bool CheckForCollisionBeforePrint => MultiUsedFunctions?.CheckForCollisionBeforePrint ?? false;

        public FunctionsUsedInPrinting3DAndListTool MultiUsedFunctions { get; private set; }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            // Only the first call subscribes, so repeated PrepareUI calls add no duplicate
            // handlers.
            if (environment == null)
            {
                // The potentiostat asks for the check when its setpoint or solution changes.
                e.PotentiostatVM.RelPotCheckRequested += (_, _) => CheckRelativePotentials();
            }
            environment = e;
            MultiUsedFunctions = e.MultiUsedFunctions;
            var validation = new PrintManager(e);
            // The lambda captures this call's worktable and PrintManager, and each PrepareUI
            // replaces it.
            MultiUsedFunctions.ValidateIfStructureIsInSubstrate = item => ValidateStructure(item, e.Worktable, validation.Validate);
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(settingsHandler.SystemSettings.PrintDataExportDirectory);
            Description = new Printing3DDescription { DataContext = this };
            CurrentState = "Drop print files into the list and press 'Print'.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            IList<string> problems = BatchProcessor.CheckIfActionJobsAreValidForProcessing();
            if (problems.Count > 0)
            {
                // The batch does not start if any action job is invalid; all problems are reported
                // at once, one per line.
                throw new System.Exception(string.Join(System.Environment.NewLine, problems));
            }
            // Each batch starts from the settings; its parameter files change what follows them.
            Printer3DSettingsV1 s = settingsHandler.InstrumentSettings.Printer3DSettings;
            timeOutAction = s.TimeOutAction;
            tipBreathingTimeOutAction = s.TipBreathingTimeoutAction;
            tipBreathingNegativePressure = s.TipBreathingNegativePressure;
            tipBreathingPositivePressure = s.TipBreathingPositivePressure;
            tipBreathingNegativePressureHoldTime = s.TipBreathingNegativePressureHoldTime;
            tipBreathingPositivePressureHoldTime = s.TipBreathingPositivePressureHoldTime;
            tipBreathingMaxConsecutive = s.TipBreathingMaxConsecutive;
            tipBreathingMaxPerProbe = s.TipBreathingMaxPerProbe;
            tipBreathingMaxPerPrintList = s.TipBreathingMaxPerPrintList;
            // The null-conditional invoke skips the notice when no listener is set; the finally
            // block below sends false.
            MultiUsedFunctions.IsMappingOrPrintingInProgress?.Invoke(true);
            substrateNameClass.SubstrateEditingEnabled = false;
            try
            {
                // GetAwaiter().GetResult() blocks the caller until the batch ends and rethrows its
                // exception unwrapped rather than as an AggregateException. The last argument
                // reruns the collision check, but only while that check is enabled.
                BatchProcessor.StartAsync(BatchRecoveryStrategies.Pause, e.StoringAndRestoringData, MultiUsedFunctions, e.PotentiostatVM,
                                          _ => { if (CheckForCollisionBeforePrint) MultiUsedFunctions.CleanAndRecheckCollision(); }).GetAwaiter().GetResult();
            }
            finally
            {
                // The finally block re-enables substrate editing even when the batch throws.
                substrateNameClass.SubstrateEditingEnabled = true;
                MultiUsedFunctions.IsMappingOrPrintingInProgress?.Invoke(false);
            }
        }

        /// <summary>
        /// Makes jobs of the files and puts them at the end of the list; a print file that cannot be
        /// read is listed as unreadable.
        /// </summary>
        public void AddFiles(string[] paths)
        {
            string exportDirectory = settingsHandler.SystemSettings.PrintDataExportDirectory;
            Printer3DSettingsV1 settings = settingsHandler.InstrumentSettings.Printer3DSettings;
            foreach (string path in paths)
            {
                PrintJobBase job;
                // The extension test ignores case, so ".JSON" counts. Every other extension, or
                // none, is treated as a print file.
                if (string.Equals(Path.GetExtension(path), ".json", System.StringComparison.OrdinalIgnoreCase))
                {
                    var model = JsonConvert.DeserializeObject<PrintingParametersModel>(File.ReadAllText(path));
                    // IsActionJob in the JSON decides between an action job and a parameter job.
                    job = model.IsActionJob
                        ? new ActionPrintJob(environment, path, model, exportDirectory, settings)
                        : new ParameterPrintJob(path, model, exportDirectory, settings);
                }
                else
                {
                    // Each print job gets its own reader, bound to the step's worktable.
                    var printJob = new PrintJob(path, exportDirectory, new PrintStructureFileReader(worktable), ProcessTypeEnum.PrintingProcess,
                                                worktable.StageCoordinates, false, environment.PotentiostatVM);
                    // The range warnings are computed against the potentiostat as it is now.
                    // CheckRelativePotentials renews them when it changes.
                    printJob.CheckRecommendedRange(environment.PotentiostatVM);
                    if (UseTransformation)
                    {
                        // The transformation is copied from the box at the moment the file is
                        // added.
                        printJob.UpdateTransformation(Transformation);
                    }
                    job = printJob;
                }
                logger.Info("Job added: " + path);
                var batchItem = new BatchItem<PrintJobBase>(job);
                if (job is BaseParameterPrintJob)
                {
                    // The batch, the collision check and the store tell parameter and action jobs by their state.
                    batchItem.InitialState = job is ActionPrintJob ? BatchItem<PrintJobBase>.States.ActionJob : BatchItem<PrintJobBase>.States.ParameterJob;
                    // State starts equal to InitialState. Print jobs keep the defaults of
                    // BatchItem.
                    batchItem.State = batchItem.InitialState;
                }
                BatchProcessor.AddBatchItem(batchItem);
            }

            if (CheckForCollisionBeforePrint)
            {
                // A single check over the whole list runs after all the paths are added, not one
                // check per file.
                MultiUsedFunctions.CollisionCheckFromStart();
            }
        }

        /// <summary>
        /// The collision check's first look at an item: action and parameter jobs keep their kind; a
        /// print job whose start or bounds leave the sample area is not printed, one that validate
        /// refuses is faulted, any other keeps its initial state.
        /// </summary>
        public static ValidationOutcome ValidateStructure(BatchItem<PrintJobBase> item, Worktable.Worktable worktable, System.Action<PrintJobBase> validate)
        {
            // The first matching case wins, so ActionPrintJob must stay above
            // BaseParameterPrintJob for a job of both types to count as an action job.
            switch (item.Job)
            {
                case ActionPrintJob:
                    return BatchItem<PrintJobBase>.States.ActionJob;
                case BaseParameterPrintJob:
                    return BatchItem<PrintJobBase>.States.ParameterJob;
            }
            try
            {
                // This call is inside the try, so an error while reading the start or the moves
                // makes the item FaultedUnprocessed.
                Pos2D start = item.Job.GetStartPos();
                IList<MoveInstruction> moves = item.Job.GetMoveInstructions();
                // A file that could not be read has nothing to place: validate reports its error.
                if (item.Job.ErrorException == null && moves.Count > 0)
                {
                    Length minX = Length.FromMicrometer(moves.Min(m => m.X)), maxX = Length.FromMicrometer(moves.Max(m => m.X));
                    Length minY = Length.FromMicrometer(moves.Min(m => m.Y)), maxY = Length.FromMicrometer(moves.Max(m => m.Y));
                    // The corners are the start plus the four corners of the moves' X/Y bounding
                    // box. For moves with X from -50 to 100 µm and Y from 0 to 20 µm, the start is
                    // translated by (-50, 0), (-50, 20), (100, 0) and (100, 20) µm. Z is not
                    // checked.
                    var corners = new[] { start, start.Translate(minX, minY), start.Translate(minX, maxY), start.Translate(maxX, minY), start.Translate(maxX, maxY) };
                    // A single corner outside the sample area is enough to skip validate.
                    if (!corners.All(worktable.IsStagePosInSampleArea))
                    {
                        return BatchItem<PrintJobBase>.States.NotInPrintingArea;
                    }
                }
                // Validate refuses a job by throwing; the catch below turns that into a fault.
                validate(item.Job);
            }
            catch (System.Exception ex)
            {
                return new ValidationOutcome(BatchItem<PrintJobBase>.States.FaultedUnprocessed, ex);
            }
            // A print job that passes keeps the state it was created with.
            return item.InitialState;
        }

        /// <summary>
        /// Renews the warnings of the listed print jobs whose relative potentials leave the recommended range.
        /// </summary>
        private void CheckRelativePotentials()
        {
            // OfType skips parameter and action jobs.
            foreach (PrintJob job in BatchProcessor.Jobs.OfType<PrintJob>())
            {
                job.CheckRecommendedRange(environment.PotentiostatVM);
            }
        }

        /// <summary>
        /// Shows the 3D view of the one selected print job.
        /// </summary>
        public void ReloadPreview(IList selectedItems)
        {
            // Nothing is shown for a null selection, a selection of more than one item, or a
            // selected item whose job is not a PrintJob.
            if (Should3DViewBePresented && selectedItems?.Count == 1 && selectedItems[0] is BatchItem<PrintJobBase> { Job: PrintJob job })
            {
                MultiUsedFunctions.Show3DPreview(job);
            }
        }

        /// <summary>
        /// The substrate frame was set (by the mapping tool or the stage control): transformed jobs
        /// turn around its origin.
        /// </summary>
        public void SetRotationCenterAndAngleMappingTool(Vector2D offset, Angle angle)
        {
            // The new centre and angle apply to jobs that take the transformation from now on.
            Transformation.RotationCenterX.QuantifiedValue = offset.X;
            Transformation.RotationCenterY.QuantifiedValue = offset.Y;
            Transformation.RotationAngle.QuantifiedValue = angle;
            // Jobs in substrate coordinates follow the new substrate frame (once the step has its worktable).
            if (worktable != null)
            {
                foreach (PrintJob job in BatchProcessor.Jobs.OfType<PrintJob>())
                {
                    // Each print job recomputes its start position against the new frame.
                    job.UpdateStartPosition(worktable);
                }
            }
        }

        public async Task ExecuteAsync(PrintJobBase job, CancellationToken cancellationToken)
        {
            // Cancelling the token calls Cancel; the registration is dropped when the job ends, so
            // later cancellations of the same token no longer reach it.
            using (cancellationToken.Register(() => Cancel()))
            {
                switch (job)
                {
                    case ActionPrintJob actionJob:
                        // If the token is already cancelled, Task.Run does not start the action,
                        // and the await throws.
                        await Task.Run(() => actionJob.ActionToPerform(cancellationToken), cancellationToken);
                        break;
                    case ParameterPrintJob parameterJob:
                        // This runs synchronously, and its values hold for the jobs after it until
                        // another parameter job or the next PerformAction.
                        ApplyParameters(parameterJob);
                        break;
                    case PrintJob printJob:
                        await PrintAsync(printJob);
                        break;
                }
            }
            // If cancellation was requested while a job returned normally, the job still ends in
            // OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
        }

        bool IJobProcessor<PrintJobBase>.Cancel()
        {
            Cancel();
            // Always reports success, whatever Cancel did.
            return true;
        }

        private async Task PrintAsync(PrintJob printJob)
        {
            string exportDirectory = settingsHandler.SystemSettings.PrintDataExportDirectory;
            string tempDirectory = dataManager.GetTmpDir().FullName;
            // One timestamp names all log files of this job and is passed to the logger.
            System.DateTime start = System.DateTime.Now;
            var detector = new VoxelDetector(deviceManager.Bot.ScriptingSamplingFrequency, printJob.GetMoveInstructions().Count);
            var logFiles = new List<PrintLogFile> { new PropertiesLogFile(exportDirectory, tempDirectory, PropertiesLogFile.GetLogFileName(start, printJob.Name)) };
            // The properties log is always written. Voxel and deflection logs are added only when
            // Record Log Files is "Yes".
            if (RecordLogFiles.SelectedValue == LoggingYes)
            {
                logFiles.Add(new VoxelLogFile(exportDirectory, tempDirectory, VoxelLogFile.GetLogFileName(start, printJob.Name)));
                logFiles.Add(new DeflectionLogFile(exportDirectory, tempDirectory, DeflectionLogFile.GetLogFileName(start, printJob.Name), developmentModeActive));
            }
            var printLogger = new PrintLogger(detector, printJob.GetMoveInstructions().Count, logFiles, start);
            if (printJob.Preview3DVM != null)
            {
                // The live preview is updated only for jobs that have a preview view model.
                printLogger.VoxelAdded += printJob.Preview3DVM.UpdateLatestVoxel;
            }

            // The time-out values come from the step's quantified values and fields as they stand
            // now, which earlier parameter jobs in this run may have changed.
            printJob.UpdateTimeoutConfiguration(TimeOutDuration.QuantifiedValue, CreateTimeOutAction(timeOutAction),
                TipBreathingTimeOutDuration.QuantifiedValue, CreateTimeOutAction(tipBreathingTimeOutAction),
                tipBreathingNegativePressure, tipBreathingPositivePressure, tipBreathingNegativePressureHoldTime,
                tipBreathingPositivePressureHoldTime, tipBreathingMaxConsecutive, tipBreathingMaxPerProbe, tipBreathingMaxPerPrintList);
            // The buffer mode holds only while the job runs; the finally block resets it even on
            // failure or cancellation.
            deviceManager.Bot.SetBuffer5Mode(PPI.Buffer5Mode.TrackingBuffer5Data);
            try
            {
                await RunPrintJobAsync(printJob, printLogger, ProcessTypeEnum.PrintingProcess);
            }
            finally
            {
                deviceManager.Bot.SetBuffer5Mode(PPI.Buffer5Mode.IgnoreBuffer5Data);
            }
        }

        /// <summary>
        /// What the batch does when a print times out, by the display name of the settings.
        /// </summary>
        private TimeOutAction CreateTimeOutAction(string name)
        {
            // A string switch sends null and any unknown name to the default case. TipBreathingNo
            // has no case of its own, so "No" gives an action that does nothing.
            switch (name)
            {
                case CancelAndContinue:
                    return new TimeOutAction(() => BatchProcessor.CancelAndContinue(), name);
                case CancelAndPause:
                    return new TimeOutAction(() => BatchProcessor.CancelAndPause(), name);
                case TipBreathingYes:
                    return new TimeOutAction(() => deviceManager.PressureController.PerformPressureChanges(), name);
                default:
                    return new TimeOutAction(() => { }, name);
            }
        }

        /// <summary>
        /// Takes over the parameters the file sets for the following print jobs.
        /// </summary>
        private void ApplyParameters(ParameterPrintJob p)
        {
            // Only the values present in the file are taken, and the rest keep their current
            // value, so parameter files accumulate. If one file sets ThresholdStandard and a later
            // one sets only TimeoutDuration, both apply.
            if (p.IsPresentInFile(nameof(p.ApproachDetectionThreshold))) ApproachDetectionThreshold.QuantifiedValue = p.ApproachDetectionThreshold;
            if (p.IsPresentInFile(nameof(p.InitialRetractDistance))) InitialRetractDistance.QuantifiedValue = p.InitialRetractDistance;
            if (p.IsPresentInFile(nameof(p.InitialApproachSpeed))) InitialApproachSpeed.QuantifiedValue = p.InitialApproachSpeed;
            if (p.IsPresentInFile(nameof(p.PrintRetractDistance))) PrintRetractDistance.QuantifiedValue = p.PrintRetractDistance;
            if (p.IsPresentInFile(nameof(p.SafetyRetractDistance))) SafetyRetractDistance.QuantifiedValue = p.SafetyRetractDistance;
            if (p.IsPresentInFile(nameof(p.DetectionWindowStandard))) DetectionWindowStandard.QuantifiedValue = p.DetectionWindowStandard;
            if (p.IsPresentInFile(nameof(p.DetectionWindowStandardIdle))) DetectionWindowStandardIdle.QuantifiedValue = p.DetectionWindowStandardIdle;
            if (p.IsPresentInFile(nameof(p.WaitTimeBeforeApproach))) WaitTimeBeforeApproach.QuantifiedValue = p.WaitTimeBeforeApproach;
            if (p.IsPresentInFile(nameof(p.VoxelRetractHeight))) VoxelRetractHeight.QuantifiedValue = p.VoxelRetractHeight;
            if (p.IsPresentInFile(nameof(p.ThresholdStandard))) ThresholdStandard.QuantifiedValue = p.ThresholdStandard;
            if (p.IsPresentInFile(nameof(p.ThresholdStandardIdle))) ThresholdStandardIdle.QuantifiedValue = p.ThresholdStandardIdle;
            if (p.IsPresentInFile(nameof(p.ThresholdSensitive))) ThresholdSensitive.QuantifiedValue = p.ThresholdSensitive;
            if (p.IsPresentInFile(nameof(p.ThresholdSensitiveMin))) ThresholdSensitiveMin.QuantifiedValue = p.ThresholdSensitiveMin;
            if (p.IsPresentInFile(nameof(p.ThresholdSensitiveMax))) ThresholdSensitiveMax.QuantifiedValue = p.ThresholdSensitiveMax;
            if (p.IsPresentInFile(nameof(p.TriggerEstimate))) TriggerEstimate.QuantifiedValue = p.TriggerEstimate;
            if (p.IsPresentInFile(nameof(p.MuteAfterStageMotion))) MuteAfterStageMotion.QuantifiedValue = p.MuteAfterStageMotion;
            // PerformAction does not reset the quantified values set here, unlike the private
            // time-out fields. They keep their values after the batch ends.
            if (p.IsPresentInFile(nameof(p.TimeoutDuration))) TimeOutDuration.QuantifiedValue = p.TimeoutDuration;
            if (p.IsPresentInFile(nameof(p.TipBreathingTimeoutDuration))) TipBreathingTimeOutDuration.QuantifiedValue = p.TipBreathingTimeoutDuration;
            if (p.IsPresentInFile(nameof(p.TimeoutActionString))) timeOutAction = p.TimeoutActionString;
            if (p.IsPresentInFile(nameof(p.TipBreathingTimeoutActionString))) tipBreathingTimeOutAction = p.TipBreathingTimeoutActionString;
            if (p.IsPresentInFile(nameof(p.PressureNegative))) tipBreathingNegativePressure = p.PressureNegative;
            if (p.IsPresentInFile(nameof(p.PressurePositive))) tipBreathingPositivePressure = p.PressurePositive;
            // The hold times are carried over through their seconds, into the Time type the fields
            // use.
            if (p.IsPresentInFile(nameof(p.NegativePressureHoldTime))) tipBreathingNegativePressureHoldTime = Time.FromSeconds(p.NegativePressureHoldTime.TotalSeconds);
            if (p.IsPresentInFile(nameof(p.PositivePressureHoldTime))) tipBreathingPositivePressureHoldTime = Time.FromSeconds(p.PositivePressureHoldTime.TotalSeconds);
            if (p.IsPresentInFile(nameof(p.MaxConsecutiveTipBreaths))) tipBreathingMaxConsecutive = p.MaxConsecutiveTipBreaths;
            if (p.IsPresentInFile(nameof(p.MaxPerProbeTipBreaths))) tipBreathingMaxPerProbe = p.MaxPerProbeTipBreaths;
            if (p.IsPresentInFile(nameof(p.MaxPerPrintListTipBreaths))) tipBreathingMaxPerPrintList = p.MaxPerPrintListTipBreaths;
        }

        protected override void InitFields()
        {
            Printer3DSettingsV1 s = settingsHandler.InstrumentSettings.Printer3DSettings;
            // Each value starts at its instrument setting and takes its range from
            // Printer3DSettingsV1.
            DetectionWindowStandard = new QuantifiedValueType<byte>("Detection Window Standard", s.DetectionWindowStandard, Printer3DSettingsV1.DetectionWindowRange);
            DetectionWindowStandardIdle = new QuantifiedValueType<byte>("Detection Window Standard Idle", s.DetectionWindowStandardIdle, Printer3DSettingsV1.DetectionWindowRange);
            MuteAfterStageMotion = new QuantifiedValueType<byte>("Mute After Stage Motion", s.MuteAfterStageMotion, Printer3DSettingsV1.MuteAfterStageMotionRange);
            TriggerEstimate = new QuantifiedValueType<ushort>("Trigger Estimate", s.TriggerEstimate, Printer3DSettingsV1.TriggerEstimateRange);
            InitialApproachSpeed = new QuantifiedValueVelocity("Initial Approach Speed", s.InitialApproachSpeed, Printer3DSettingsV1.ApproachSpeedRange);
            ApproachDetectionThreshold = new QuantifiedValueDeflection("Approach Detection Threshold", s.ApproachDetectionThreshold, Printer3DSettingsV1.DeflectionRange);
            ThresholdStandard = new QuantifiedValueDeflection("Detection Threshold Standard", s.ThresholdStandard, Printer3DSettingsV1.DeflectionRange);
            ThresholdStandardIdle = new QuantifiedValueDeflection("Detection Threshold Standard Idle", s.ThresholdStandardIdle, Printer3DSettingsV1.DeflectionRange);
            ThresholdSensitive = new QuantifiedValueDeflection("Detection Threshold Sensitive", s.ThresholdSensitive, Printer3DSettingsV1.DeflectionRange);
            ThresholdSensitiveMax = new QuantifiedValueDeflection("Detection Threshold Sensitive Max", s.ThresholdSensitiveMax, Printer3DSettingsV1.DeflectionRange);
            ThresholdSensitiveMin = new QuantifiedValueDeflection("Detection Threshold Sensitive Min", s.ThresholdSensitiveMin, Printer3DSettingsV1.DeflectionRange);
            InitialRetractDistance = new QuantifiedValueLength("Initial Retract Height", s.InitialRetractHeight, Printer3DSettingsV1.InitialRetractHeightRange);
            PrintRetractDistance = new QuantifiedValueLength("Print Retract Distance", s.PrintRetractDistance, Printer3DSettingsV1.PrintRetractDistanceRange);
            SafetyRetractDistance = new QuantifiedValueLength("Safety Retract Distance", s.SafetyRetractDistance, Printer3DSettingsV1.SafetyRetractDistanceRange);
            VoxelRetractHeight = new QuantifiedValueLength("Retract Height", s.VoxelRetractHeight, Printer3DSettingsV1.VoxelRetractHeightRange);
            // The boolean setting becomes a "Yes"/"No" selection, which PrintAsync compares with
            // LoggingYes.
            RecordLogFiles = new QuantifiedSelectionR<string>("Record Log Files", s.RecordLogFiles ? LoggingYes : LoggingNo, new[] { LoggingYes, LoggingNo });
            WaitTimeBeforeApproach = new QuantifiedValueTime("Wait Time Before Approach", s.WaitTimeBeforeApproach, Printer3DSettingsV1.WaitTimeRange);
            TimeOutDuration = new QuantifiedValueTime("Time Out Duration", s.TimeOutDuration, Printer3DSettingsV1.TimeOutRange);
            TipBreathingTimeOutDuration = new QuantifiedValueTime("Tip Breathing Time Out Duration", s.TipBreathingTimeOutDuration, Printer3DSettingsV1.TimeOutRange);
        }

        protected override void UpdateTimeOutSummary(object sender, System.EventArgs e)
        {
            // Only TimeOutDuration is shown in the summary; the sender and the event arguments are
            // not used.
            TimeOutSummary = $"After {TimeOutDuration.Value} of inactivity, the time-out action of the job is taken.";
        }
    }
}
