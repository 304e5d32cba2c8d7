/*
 * Runs one print job on the stage. It validates the job, approaches the surface to find the start
 * height, then streams the move instructions into the stage controller's print list in chunks of
 * up to 16 points. Each time the controller reports newly finished voxels, it updates the
 * potential, the pressure, both timeouts and the progress. ExecutePrintRunAsync drives the order
 * Validate, GetPrintProperties, Approach, CalculateRawStartPos and the private PrintAsync, and its
 * finally block restores idle pressure and writes the run statistics and logs. Cancel sets a flag
 * and invokes cancelAction, which each phase replaces with its own stop mechanism and clears on
 * exit. A lock-guarded CancellationTokenSource is handed to the pressure controller together with
 * the tip breathing timer and is renewed whenever a voxel completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using log4net;
using Timer = System.Timers.Timer;

namespace Telvanex.Actions.Print3D
{

    /// <summary>
    /// Manages the execution of a <see cref="PrintFile"/>.
    /// </summary>
    public class PrintManager : INotifyPropertyChanged, IPrintManager, IDisposable
    {
        /// <summary>
        /// Raised through NotifyPropertyChanged; in this class only the State setter raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A single TryAddPoints call that accepts at least this many points of a 16-point chunk
        /// means the controller had room for nearly the whole chunk, so a warning about a possible
        /// buffer underrun is logged.
        /// </summary>
        private const int PossibleBufferUnderrunThreshold = 12;

        /// <remarks>
        /// Because of race conditions a call to <see cref="Bot.WaitForScriptEnd(System.Threading.CancellationToken?, int?)"/> may block forever if the timeout is smaller than this time
        /// this would then cause the cancel action which is needed to exit that call, never to be executed, and thus a permanent deadlock.
        /// </remarks>
        private const int AcsHandshakeTimeout = 500;

        /// <summary>
        /// Logger for this type, obtained from LogFactory in the constructor.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Whether development mode is active or not.
        /// </summary>
        private readonly bool developmentModeActive;

        /// <summary>
        /// See <see cref="StageController"/>.
        /// </summary>
        private readonly IStageController stageController;

        /// <summary>
        /// See <see cref="PressureController"/>.
        /// </summary>
        private readonly PressureController pressureController;

        /// <summary>
        /// See <see cref="Worktable"/>.
        /// </summary>
        private readonly Worktable.Worktable worktable;

        /// <summary>
        /// Used to ready the bot axes before a run, to read the active cantilever type and to read
        /// the last approach Z after the approach.
        /// </summary>
        private readonly DeviceManager deviceManager;

        /// <summary>
        /// See <see cref="Stopwatch"/>.
        /// </summary>
        private readonly Stopwatch stopWatch;

        /// <summary>
        /// Codes identifying the printing solution in the print properties.
        /// </summary>
        private readonly string matlabCopperSolutionCode = "1";
        private readonly string matlabCopperPH0SolutionCode = "4";
        private readonly string matlabCopperBrightSolutionCode = "2";
        private readonly string matlabGoldSolutionCode = "3";
        /// <summary>
        /// Fallback written by AddFinalStatsToPrintProperties for any printing solution that the
        /// switch there does not match.
        /// </summary>
        private readonly string matlabOtherSolutionsCode = "0";

        /// <summary>
        /// See <see cref="PrintManagerState"/>.
        /// </summary>
        private IPrintManager.PrintManagerState state;

        /// <summary>
        /// These actions, when set, allow to cancel anything that the <see cref="PrintManager"/> started.
        /// </summary>
        private Action cancelAction;

        /// <summary>
        /// See <see cref="Cancel"/>.
        /// </summary>
        private bool cancelRequested;

        /// <summary>
        /// Source of the printing solution, setpoint and current for the final statistics. During
        /// printing it also receives a delta potential for the next voxel each time voxels finish.
        /// </summary>
        private readonly PotentiostatToolVM potentiostatToolVM;

        /// <summary>
        /// Only IontipID is read from these settings, for the tip serial in the print properties.
        /// </summary>
        private readonly CantileverSettings cantileverSettings;

        /// <summary>
        /// Only the CERES serial number is read from these settings, when the final statistics are
        /// written.
        /// </summary>
        private readonly SystemSettings systemSettings;
        /// <summary>
        /// Serializes creation, cancelling and disposal of cancellationTokenSource, which the print
        /// loop, its finally block and Dispose all reach.
        /// </summary>
        private readonly object lockCancellationTokenSource = new object();

        /// <summary>
        /// Its token goes to the pressure controller together with the tip breathing timer. It is
        /// null after each dispose until CreateCancellationTokenAndSource makes a new one.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Supplies the ion ink fill and preparation dates that are copied into the print
        /// properties after the run.
        /// </summary>
        private readonly PrintPropertiesStore printPropertiesStore;

        /// <summary>
        /// Assigned only in the constructor. It later supplies the CAPA version, the operator, the
        /// chamber ID and the device and settings objects.
        /// </summary>
        private Environment environment;

        /// <summary>
        /// Initializes a new <see cref="PrintManager"/>.
        /// </summary>
        public PrintManager(Environment e)
        {
            // A null environment is rejected before any of its members are read.
            environment = e ?? throw new ArgumentNullException(nameof(e));

            logger = LogFactory.GetLogger(typeof(PrintManager));
            developmentModeActive = environment.EnvironmentModel.Flavor.HasFlag(SoftwareFlavor.Development);
            // The bot is stored through its IStageController interface, and all stage motion and
            // print list calls in this class go through it.
            stageController = environment.DeviceManager.Bot ?? throw new ArgumentNullException(nameof(stageController));
            pressureController = environment.DeviceManager.PressureController ??
                                throw new ArgumentNullException(nameof(pressureController));
            worktable = environment.Worktable ?? throw new ArgumentNullException(nameof(worktable));
            deviceManager = environment.DeviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            cantileverSettings = environment.Settings.CantileverSettings;
            potentiostatToolVM = environment.PotentiostatVM;
            stopWatch = new Stopwatch();
            // The State setter logs the state and notifies listeners only if the value differs
            // from the field's default.
            State = IPrintManager.PrintManagerState.Waiting;
            AcsVersion = environment.AcsVersion;
            FirmwareVersion = environment.FirmwareVersion;
            systemSettings = environment.Settings.SystemSettings;
            // Reads through the parameter e, which is the same object already stored in
            // environment.
            printPropertiesStore = e.EnvironmentModel.PrintPropertiesStore;
        }

        /// <see cref="IPrintManager.State"/>
        public IPrintManager.PrintManagerState State
        {
            get => state;
            private set
            {
                // Assigning the current value again is ignored, so listeners and the log see each
                // transition only once.
                if (state == value) return;
                state = value;
                NotifyPropertyChanged();

                logger.Info($@"Current State: {state}");
            }
        }

        /// <summary>
        /// Version of the ACS controller used for printing
        /// </summary>
        public string AcsVersion { get; }

        /// <summary>
        /// Version of the controller firmware version used for printing
        /// </summary>
        public string FirmwareVersion { get; }

        /// <summary>
        /// Only moves State to CheckingForCollision. Nothing here moves it back; the next
        /// transition comes from a run, where Approach sets MovingToStartPosition.
        /// </summary>
        public void CollisionCheckIsInProgress()
        {
            State = IPrintManager.PrintManagerState.CheckingForCollision;
        }

        /// <see cref="PrintManager"/>
        public async Task PrintAsync(PrintJob printJob, PrintLogger printLogger, Action<PrintProgress> updateProgress,
            ProcessTypeEnum processTypeEnum)
        {
            // The three arguments are checked here, before any hardware is touched.
            // processTypeEnum is passed on unchecked and only selects the approach pressure.
            if (printJob == null) throw new ArgumentNullException(nameof(printJob));
            if (printLogger == null) throw new ArgumentNullException(nameof(printLogger));
            if (updateProgress == null) throw new ArgumentNullException(nameof(updateProgress));

            await ExecutePrintRunAsync(printJob, printLogger, updateProgress, processTypeEnum);
        }

        /// <see cref="PrintManager"/>
        public void Cancel()
        {
            // May be called from another thread during a run. The flag is polled at checkpoints in
            // Approach and PrintAsync, and cancelAction stops whichever phase is active. If no
            // phase has installed an action, only the flag is set. Because ExecutePrintRunAsync
            // clears the flag at its start, a Cancel issued before a run begins has no effect on
            // that run.
            logger.Info(@"Cancellation requested");
            cancelRequested = true;
            cancelAction?.Invoke();
        }

        /// <summary>
        /// Set to true only by the print timer's Elapsed handler, and reset to false at the start
        /// of each run after logging has started.
        /// </summary>
        public bool DidPrintTimeOut { get; set; }

        #region private methods

        private async Task ExecutePrintRunAsync(PrintJob printJob, PrintLogger printLogger,
            Action<PrintProgress> updateProgress, ProcessTypeEnum processTypeEnum)
        {
            // Top-level sequence of one run. The readiness check, validation and property snapshot
            // happen before the try block, so a failure there leaves logging unstarted and skips
            // the finally block's statistics and finalization.
            logger.Info("Start of ExecutePrintRunAsync");

            LogPrintJobInfo(printJob);

            // The axes must be ready and the job valid before anything moves. An exception from
            // either call propagates directly to the caller.
            deviceManager.EnsureBotAxesAreReady();
            Validate(printJob);
            // Snapshots the job and worktable parameters now. Fields that depend on the outcome
            // are filled in after the run by AddFinalStatsToPrintProperties.
            var printProperties = GetPrintProperties(printJob);

            // Clearing both discards a Cancel or stop action left over from a previous run.
            cancelRequested = false;
            cancelAction = null;

            try
            {
                // Logging starts inside the try block so that the finally block's StopLogging
                // always pairs with it, even if the approach fails.
                StartLogging(printLogger);

                DidPrintTimeOut = false;

                // A false result means the approach was aborted or cancelled. The return still
                // runs the finally block, so pressure is reset and the job is finalized with a
                // zero printing time.
                if (!Approach(printJob, out var actualApproachPos, processTypeEnum) || cancelRequested) return;

                var printTimeOutDuration = printJob.TimeoutDuration;

                // Interval equals the job timeout. The timer is created here but started in
                // PrintAsync, and the using declaration disposes it when the try block exits.
                using var printTimer = new Timer(printTimeOutDuration.ToMilliseconds());

                // The tip breathing timer is started and restarted only through
                // StartTimerAndCreateCancellationTokenSourceAndToken, which also hands it to the
                // pressure controller.
                var tipBreathingTimeoutDuration = printJob.TipBreathingTimeoutDuration;
                using var tipBreathingTimer = new Timer(tipBreathingTimeoutDuration.ToMilliseconds());

                // The pressure controller gets the same timeout action, to invoke once its own
                // threshold is passed.
                pressureController.SetEventToCallAfterThresholdIsPassed(printJob.TimeOutAction.Action);

                // The handler runs on a thread-pool thread, as System.Timers.Timer raises Elapsed
                // without a synchronizing object. It marks the run as timed out before invoking
                // the job's timeout action.
                printTimer.Elapsed += (_, __) =>
                {
                    DidPrintTimeOut = true;
                    printJob.TimeOutAction.Action();
                };
                // Fires once per start. PrintAsync restarts it after each batch of finished
                // voxels, so it measures the time since the last progress rather than the total
                // print time.
                printTimer.AutoReset = false;

                // The tip breathing action fires once per start of that timer, which is likewise
                // restarted whenever voxels finish.
                tipBreathingTimer.Elapsed += (_, __) =>
                {
                    printJob.TipBreathingTimeOutAction.Action();
                };
                tipBreathingTimer.AutoReset = false;

                // X and Y come from the actual approach position, and Z is the height the
                // controller recorded at the end of the approach.
                var rawStartPos = CalculateRawStartPos(actualApproachPos, printJob.InitialRetractDistance);

                // The detected height is stored twice, in the print properties for the log and on
                // the job itself.
                printProperties.InitialStartHeight = rawStartPos.Z;

                printJob.DetectedZHeightAfterApproach = rawStartPos.Z;

                // Only the streaming phase is timed, from here to the finally block. An aborted
                // approach therefore records a zero elapsed time.
                stopWatch.Start();
                await PrintAsync(printJob, rawStartPos, printTimer, tipBreathingTimer, updateProgress);
            }
            catch (Exception e)
            {
                // Every failure inside the run is logged and rethrown unchanged, and the finally
                // block still runs first.
                logger.Error(e.Message, e);
                throw;
            }
            finally
            {
                // The tip breathing count is read before ResetConsecutiveCountPerPrintfile clears
                // it for the next file.
                stopWatch.Stop();
                printJob.PrintingTime = stopWatch.Elapsed;
                printProperties.TipBreathingPerProbeExecuted =
                    pressureController.GetTipBreathingCallsPerPrintfileCount().ToString();
                pressureController.ResetConsecutiveCountPerPrintfile();
                stopWatch.Reset();
                // Pressure returns to the idle value whatever the outcome, including cancellation
                // and exceptions.
                pressureController.SetPressure(pressureController.IdlePressure.QuantifiedValue);
                // Statistics must be added before StopLogging, because FinalizeLogs receives the
                // same properties object.
                AddFinalStatsToPrintProperties(printProperties, printLogger, printJob);
                StopLogging(printLogger, printProperties, printJob);
                printJob.FinalizeJob(printLogger.PrintStart);
                logger.Info("End of ExecutePrintRunAsync");
            }
        }

        private void AddFinalStatsToPrintProperties(PrintProperties printProperties, PrintLogger printLogger,
            PrintJob printJob)
        {
            // Maps the potentiostat's printing solution to its solution code, and any other value
            // gets the fallback code.
            printProperties.Ionink = potentiostatToolVM.PrintingSolution switch
            {
                PotentiostatToolVM.PrintingSolutions.Cu => matlabCopperSolutionCode,
                PotentiostatToolVM.PrintingSolutions.Cu_Bright => matlabCopperBrightSolutionCode,
                PotentiostatToolVM.PrintingSolutions.Au => matlabGoldSolutionCode,
                PotentiostatToolVM.PrintingSolutions.Cu_pH0 => matlabCopperPH0SolutionCode,
                _ => matlabOtherSolutionsCode
            };

            // A missing reference setpoint is written as 0.0000, with a point as decimal separator.
            printProperties.DepositionPotential = (potentiostatToolVM.ReferenceSetpoint ?? 0).ToString("0.0000", CultureInfo.InvariantCulture);
            // Written with four decimals and a point as separator, independent of the current
            // culture.
            printProperties.DepositionCurrent = (potentiostatToolVM.Current).ToString("0.0000", CultureInfo.InvariantCulture);
            // Concatenates the day number without padding, the first three letters of the current
            // culture's month name and the year. For example, day 7 of March gives 7Mar followed
            // by the year.
            printProperties.PrintedDate = printLogger.PrintStart.Day.ToString() +
                                          printLogger.PrintStart.ToString("MMMM")[..3] +
                                          printLogger.PrintStart.Year;

            // The remaining fields record the software, hardware and operator context of the run
            // as plain copies of current values.
            printProperties.CAPAversion = environment.MinorMajorCapaVersion;
            printProperties.CERES = systemSettings.CERESSerialNumber;
            printProperties.FWversion = FirmwareVersion;
            printProperties.ACSversion = AcsVersion;

            printProperties.Operator = environment.PrinterOperator.ShortName;

            // Ion ink dates come from the shared store, not from the job.
            printProperties.IoninkFillDateTime = printPropertiesStore.IoninkFillDate;
            printProperties.IoninkPreparationDateTime = printPropertiesStore.IoninkPreparationDate;
        }

        private void LogPrintJobInfo(PrintJobBase job)
        {
            // Writes the job's parameters as one multi-line log entry before any hardware action,
            // each value rendered by its own ToString.
            var builder = new StringBuilder();
            builder.AppendLine($"PrintJob: {job.Name} ({job.SourceFile})");
            builder.AppendLine($"{nameof(PrintJob.ApproachDetectionThreshold)}: {job.ApproachDetectionThreshold}");
            builder.AppendLine($"{nameof(PrintJob.InitialApproachSpeed)}: {job.InitialApproachSpeed}");
            builder.AppendLine($"{nameof(PrintJob.InitialRetractDistance)}: {job.InitialRetractDistance}");
            builder.AppendLine($"{nameof(PrintJob.PrintRetractDistance)}: {job.PrintRetractDistance}");
            builder.AppendLine($"{nameof(PrintJob.SafetyRetractDistance)}: {job.SafetyRetractDistance}");
            builder.AppendLine($"{nameof(PrintJob.DetectionWindowStandard)}: {job.DetectionWindowStandard}");
            builder.AppendLine($"{nameof(PrintJob.DetectionWindowStandardIdle)}: {job.DetectionWindowStandardIdle}");
            builder.AppendLine($"{nameof(PrintJob.ThresholdStandard)}: {job.ThresholdStandard}");
            builder.AppendLine($"{nameof(PrintJob.ThresholdStandardIdle)}: {job.ThresholdStandardIdle}");
            builder.AppendLine($"{nameof(PrintJob.ThresholdSensitive)}: {job.ThresholdSensitive}");
            builder.AppendLine($"{nameof(PrintJob.ThresholdSensitiveMin)}: {job.ThresholdSensitiveMin}");
            builder.AppendLine($"{nameof(PrintJob.ThresholdSensitiveMax)}: {job.ThresholdSensitiveMax}");
            builder.AppendLine($"{nameof(PrintJob.TriggerEstimate)}: {job.TriggerEstimate}");
            builder.AppendLine($"{nameof(PrintJob.MuteAfterStageMotion)}: {job.MuteAfterStageMotion}");
            builder.AppendLine($"{nameof(PrintJob.WaitTimeBeforeApproach)}: {job.WaitTimeBeforeApproach}");
            builder.AppendLine($"{nameof(PrintJob.VoxelRetractHeight)}: {job.VoxelRetractHeight}");
            builder.AppendLine($"{nameof(PrintJob.Translation)}: {job.Translation}");
            builder.AppendLine($"{nameof(PrintJob.RotationAngle)}: {job.RotationAngle}");
            builder.AppendLine($"{nameof(PrintJob.RotationCenter)}: {job.RotationCenter}");
            builder.AppendLine($"{nameof(PrintJob.TimeoutDuration)}: {job.TimeoutDuration}");

            logger.Info(builder.ToString());
        }

        /// <remarks>The given positions are relative to the worktables <see cref="Worktable.StageCoordinates"/>.</remarks>
        private bool Approach(PrintJob printJob, out Pos2D actualApproachPos, ProcessTypeEnum processTypeEnum)
        {
            // Returns true when the approach script finished, or when a cancel was already
            // requested before any motion; ExecutePrintRunAsync then sees cancelRequested and
            // stops. Returns false when the wait or the script was cancelled or ended.
            logger.Info($"Start of Approach");

            // Gives the out parameter a defined value on every early return and on the exception
            // path.
            actualApproachPos = default;

            var desiredApproachPos = printJob.GetStartPos();
            logger.Info($"Desired approach position: {desiredApproachPos}");

            try
            {
                // Exceptions other than the two caught below propagate after the finally block has
                // adjusted State.
                State = IPrintManager.PrintManagerState.MovingToStartPosition;

                // Current stage position expressed in probe coordinates, so that it can be
                // compared with the desired position by area.
                var currentPos =
                    worktable.GetCurrentPositionBelow(worktable.ProbeCoordinates,
                        stageController); // convert stage pos to probe coords

                // Local source scoped to this call; it is separate from the
                // cancellationTokenSource field. Installing its Cancel as the cancel action lets
                // Cancel interrupt the moves and the wait below.
                using var cancellationTokenSource = new CancellationTokenSource();
                cancelAction = cancellationTokenSource.Cancel;

                // The flag may have been set before this call; returning here skips all motion.
                if (cancelRequested) return true;

                // Within the same area, the tip lifts by PrintRetractDistance above the content
                // height, moves in XY and lowers again. Otherwise BotChauffeur retracts the tip
                // and moves it to XY at content height in one call.
                if (worktable.ArePointsInSameArea(desiredApproachPos, currentPos.ToXY()))
                {
                    // already have tip in usable area (height doesn't matter) -> move in +Z, move x/y above approach pos, move back to -Z

                    var contentHeight =
                        BotChauffeur.ToContentHeightIfHigher(stageController, worktable,
                            cancellationTokenSource.Token);
                    stageController.MoveZ(contentHeight + printJob.PrintRetractDistance, cancellationTokenSource.Token);
                    actualApproachPos =
                        BotChauffeur.TipToXY(stageController, worktable, desiredApproachPos,
                            cancellationTokenSource.Token);
                    stageController.MoveZ(contentHeight, cancellationTokenSource.Token);
                }
                else
                {
                    // (somewhere) above or below usable area -> move away from sample, move x/y above approach pos, move back to +Z 
                    actualApproachPos = BotChauffeur.RetractTipToXYContentHeight(stageController, worktable,
                        desiredApproachPos, cancellationTokenSource.Token);
                }

                // The actual position returned by BotChauffeur can differ from the desired one,
                // and the caller uses this actual value.
                logger.Info($"Actual approach position: {actualApproachPos}");

                // Both process types get 0 mbar before the wait and the approach.
                pressureController.SetPressure(processTypeEnum == ProcessTypeEnum.MappingProcess
                    ? Pressure.FromMillibar(0)
                    : Pressure.FromMillibar(0));

                State = IPrintManager.PrintManagerState.WaitingBeforeApproach;
                // WaitOne returns true only if the token is cancelled during the wait. The
                // approach then ends with false instead of waiting out WaitTimeBeforeApproach.
                if (cancellationTokenSource.Token.WaitHandle.WaitOne((int)printJob.WaitTimeBeforeApproach
                        .ToMilliseconds()))
                    return false;

                // From here on, a cancel stops the running approach script by setting signal 0,
                // waits for the script to end and marks the run Aborted. It no longer cancels the
                // local token.
                cancelAction = () =>
                {
                    stageController.SetSignal(0);
                    stageController.WaitForScriptEnd();
                    State = IPrintManager.PrintManagerState.Aborted;
                };

                // This second check covers a Cancel that arrived between the wait and the
                // installation of the new cancel action.
                if (cancelRequested) return false;

                State = IPrintManager.PrintManagerState.Approaching;

                // The job threshold is converted into the controller's absolute deflection value
                // and used as the stop trigger.
                var absThreshold = stageController.ToAbsVDeflection(printJob.ApproachDetectionThreshold);
                // The approach is limited to 500 µm below the current content height.
                var approachStopZ = BotChauffeur.GetCurrentContentHeight(stageController, worktable) -
                                    Length.FromMicrometer(500);
                var backOff = Velocity.FromDistance(Length.FromMicrometer(30));
                // Builds a single approach script that stops when the deflection trigger fires and
                // retracts on that trigger, run below as the action named fwd.
                var script = BotScriptingHelper.Approach(stageController.ZRange.Min, approachStopZ,
                    printJob.InitialApproachSpeed, backOff, printJob.InitialRetractDistance,
                    printJob.InitialApproachSpeed,
                    BotScriptingHelper.LimitTrigger(absThreshold.ToVolts(),
                        BotScriptingHelper.LimitTriggerSignals.Deflection),
                    BotScriptingHelper.RetractOnSignalTrigger());

                var spec = new List<Tuple<string, string>>
                {
                    Tuple.Create(script, "fwd")
                };

                // The spec is not recorded. Waiting for the action and then the script means that
                // on return the controller holds the approach Z that CalculateRawStartPos reads.
                stageController.RunSpec(spec, Bot.SpecRecordingOptions.DontRecord);
                stageController.WaitForActionEnd("fwd");
                stageController.WaitForScriptEnd();

                return true;
            }
            catch (Exception e) when (e is BotScriptEndedException || e is OperationCanceledException)
            {
                logger.Info(e.Message, e);
                return false;
            }
            finally
            {
                // If the approach never reached Approaching, the run is marked Aborted. Later
                // states are left for the caller and the cancel action to settle.
                if (State is IPrintManager.PrintManagerState.WaitingBeforeApproach
                    or IPrintManager.PrintManagerState.MovingToStartPosition)
                    State = IPrintManager.PrintManagerState.Aborted;
                // Clears the action so a later Cancel cannot reach the disposed local source or a
                // finished script.
                cancelAction = null;
                logger.Info($"End of Approach");
            }
        }

        /// <summary>
        /// Creates the shared source lazily. While it has not been disposed, repeated calls return
        /// the same token.
        /// </summary>
        private CancellationToken CreateCancellationTokenAndSource()
        {
            lock (lockCancellationTokenSource)
            {
                if (cancellationTokenSource == null) cancellationTokenSource = new CancellationTokenSource();
                return cancellationTokenSource.Token;
            }
        }

        /// <summary>
        /// Optionally cancels, then disposes and clears the shared source, doing nothing when none
        /// exists. The lock keeps two callers from disposing the same source.
        /// </summary>
        private void DisposeCancellationSourceAndMaybeCancelToken(bool cancel)
        {
            lock (lockCancellationTokenSource)
            {
                if (cancellationTokenSource != null)
                {
                    if (cancel)
                        cancellationTokenSource.Cancel();
                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Failures are only logged, so PrintAsync's finally block still resets pressure,
        /// re-enables backlash compensation and retracts even if the potentiostat call throws.
        /// </summary>
        private void ResetPotentialToReference()
        {
            try
            {
                potentiostatToolVM.ResetDeltaPotential();
            }
            catch (Exception ex)
            {
                logger.Error($@"Could not return the potentiostat to the reference setpoint after the print: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Streams the instructions to the controller's print list and keeps potential, pressure,
        /// timers and progress in step with the controller's processed count. Its finally block
        /// restores the potential, stops the timers and retracts above the tallest instruction.
        /// </summary>
        private async Task PrintAsync(PrintJob printJob, Pos3D rawStartPos, Timer timer, Timer tipBreathingTimer,
            Action<PrintProgress> updateProgress)
        {
            logger.Info("Start of PrintAsync");

            // Builds a single delta-limit trigger expression from the standard threshold and
            // detection window, which becomes the print list's only threshold.
            var printThresholdExpression =
                BotScriptingHelper.DeltaLimitTriggerEx(printJob.ThresholdStandard.ToVolts(), true,
                    printJob.DetectionWindowStandard,
                    16);
            var printThresholds = new List<string> { printThresholdExpression };

            // Runner script for the print list, run below as the action named runpl.
            var printScript = BotScriptingHelper.RunPrintList(272, printThresholds.ToArray());

            stageController.SetThresholdHi(
                (float)printJob.ThresholdStandard
                    .ToVolts()); //When inside the print process threshold is a fixed value, this will not change after RunPrintlist was started
            // All detection parameters are pushed to the controller before the print list starts.
            stageController.SetThresholdLo((float)printJob.ThresholdStandardIdle.ToVolts());
            stageController.SetAdvancedThreshold((float)printJob.ThresholdSensitive.ToVolts());
            stageController.SetDetectionWindowStandard(printJob.DetectionWindowStandard);
            stageController.SetDetectionWindowStandardIdle(printJob.DetectionWindowStandardIdle);
            stageController.SetAfterZMotionDetectionWindow(printJob.MuteAfterStageMotion);
            stageController.SetAdvancedMinThreshold((float)printJob.ThresholdSensitiveMin.ToVolts());
            stageController.SetAdvancedMaxThreshold((float)printJob.ThresholdSensitiveMax.ToVolts());
            stageController.SetAdvancedTriggerEstimate(printJob.TriggerEstimate);

            State = IPrintManager.PrintManagerState.Printing;

            // retries counts the TryAddPoints retries and is logged in the finally block.
            // processed is the controller's count of executed points, and processedBefore is the
            // count at the previous poll. Their difference is the number of voxels that finished
            // since then.
            var retries = 0;
            var processed = 0;
            var processedBefore = 0;
            var addedCount = 0;
            // printProgress is built from this same list and updated with the processed count on
            // every poll.
            var instructions = printJob.GetMoveInstructions();
            var printProgress = new PrintProgress(instructions);

            try
            {
                // Starts tip breathing supervision with a fresh token and then the print timeout.
                // Both are restarted whenever voxels finish.
                StartTimerAndCreateCancellationTokenSourceAndToken(tipBreathingTimer);
                timer.Start();

                // Only printing jobs flag the pressure controller, and the finally block clears
                // the flag for every process type.
                if (printJob.ProcessType == ProcessTypeEnum.PrintingProcess)
                    pressureController.SetPrintInProgress(true);
                
                if (printJob.ProcessType == ProcessTypeEnum.PrintingProcess &&
                    pressureController.IsPressureCorrectionEnabled)
                {
                    logger.Info(
                        $"Operator pressure correction active: {pressureController.PressureCorrection.ToMillibar():+0.#;-0.#;0} mbar is added to every voxel pressure.");
                }

                
                // The first voxel's pressure is set before the list starts. ChangePressure then
                // sets the pressure of each next voxel as earlier ones finish.
                pressureController.SetPressure(GetVoxelPressure(printJob, instructions.First()));

                // The stage lock is held for streaming, draining and the final script wait. It is
                // released before the finally block's retract move.
                using (stageController.Lock())
                {
                    logger.Info("Start RunPrintList");
                    // Order matters: the print list is started, then its runner script, then
                    // backlash compensation is disabled for the duration of printing.
                    stageController.RunPrintList();
                    logger.Info("End RunPrintList");

                    logger.Info("Start RunSpec");
                    stageController.RunSpec(
                        new List<Tuple<string, string>> { Tuple.Create(printScript, "runpl") },
                        Bot.SpecRecordingOptions.DontRecord);
                    logger.Info("End RunSpec");

                    logger.Info("Start DisableBacklashCompensation");
                    stageController.DisableBacklashCompensation();
                    logger.Info("End DisableBacklashCompensation");

                    // From here on, a cancel stops the print list. Returning inside the using
                    // block still runs the finally block.
                    cancelAction = stageController.StopPrintList;
                    if (cancelRequested)
                    {
                        State = IPrintManager.PrintManagerState.AbortedDuringPrinting;
                        return;
                    }

                    // Polls without delay for at most AcsHandshakeTimeout ms until the controller
                    // waits for the retract height. A cancel during polling ends the print as
                    // AbortedDuringPrinting.
                    var handshakeTimer = Stopwatch.StartNew();
                    var handshakeEstablished = false;
                    do
                    {
                        logger.Info("Start IsWaitingForAcsRetractHeight");
                        var isWaitingForAcsRetractHeight = stageController.IsWaitingForAcsRetractHeight();
                        logger.Info("End IsWaitingForAcsRetractHeight");
                        if (isWaitingForAcsRetractHeight)
                        {
                            handshakeEstablished = true;
                            break;
                        }

                        if (cancelRequested)
                        {
                            State = IPrintManager.PrintManagerState.AbortedDuringPrinting;
                            return;
                        }
                    } while (handshakeTimer.ElapsedMilliseconds < AcsHandshakeTimeout);

                    // The TimeoutException passes through the finally block, which retracts the
                    // tip, and is logged and rethrown by ExecutePrintRunAsync.
                    if (!handshakeEstablished)
                        throw new TimeoutException(
                            $"Couldn't establish handshake with ACS controller within {AcsHandshakeTimeout}ms");

                    logger.Info("Start SetAcsRetractHeight");
                    // The voxel retract height is sent only after the handshake and only once per
                    // print.
                    stageController.SetAcsRetractHeight(printJob.VoxelRetractHeight);
                    logger.Info("End SetAcsRetractHeight");

                    // The first instruction's relative potential, in millivolts, is applied before
                    // any point is queued, together with its Z.
                    potentiostatToolVM.SetDeltaPotential(Potential.FromMilliVolt(instructions[0].RelPot),
                        instructions[0].Z);
                    var stepIndex = 0;
                    bool isPrintInProgress;
                    // Each pass offers the next up to 16 instructions, translated by rawStartPos
                    // into stage coordinates. stepIndex advances only by the accepted count, so
                    // rejected points are offered again. For example, 40 instructions accepted as
                    // 16, 10 and 14 move stepIndex from 0 to 16, 26 and 40.
                    while (stepIndex < instructions.Count)
                    {
                        var points = instructions.Skip(stepIndex).Take(16)
                            .Select(x => rawStartPos.Translate(x.ToVector3D())).ToArray();
                        // A zero result means the controller's buffer is full, so the loop waits
                        // 100 ms before offering the same points again.
                        var actuallyAdded = AddPoints(points, ref retries);
                        if (actuallyAdded == 0)
                            await Task.Delay(100);
                        else if (actuallyAdded >= PossibleBufferUnderrunThreshold)
                            logger.Warn($"Possible buffer underrun, added {actuallyAdded} points");
                        stepIndex += actuallyAdded;
                        // If the controller reports the list as no longer in progress, for example
                        // after StopPrintList, streaming stops early and the drain loop runs once.
                        stageController.GetPrintListProgress(out isPrintInProgress, out _, out processed);
                        if (!isPrintInProgress)
                            break;

                        // Because processed is a count, it is also the index of the next
                        // unexecuted instruction, so that instruction's potential is applied.
                        // Restarting both timers makes the timeouts measure the time since the
                        // last finished voxel, and restarting tip breathing cancels the old token
                        // and issues a new one.
                        if ((processed - processedBefore) > 0)
                        {
                            if (processed < instructions.Count)
                            {
                                potentiostatToolVM.SetDeltaPotential(
                                    Potential.FromMilliVolt(instructions[processed].RelPot),
                                    instructions[processed].Z);
                            }

                            StopTimerAndDisposeCancellationTokenSourceAndCancelToken(tipBreathingTimer);
                            timer.Stop();
                            StartTimerAndCreateCancellationTokenSourceAndToken(tipBreathingTimer);
                            timer.Start();
                        }

                        // Progress is reported on every pass, even when nothing new has finished.
                        printProgress.Update(processed);
                        updateProgress(printProgress);
                        // Marks only the newly finished instructions. For example, processed 7
                        // after 5 marks 2 more and sets the pressure for instruction 7.
                        printJob.SetInstructionsToProcessed(processed - processedBefore);
                        if ((processed - processedBefore) > 0) ChangePressure(printJob, instructions, processed);
                        processedBefore = processed;
                    }

                    // Drains the queue after the last point has been added. It runs at least once
                    // and keeps polling every 100 ms while the controller's addedCount value exceeds
                    // the processed count and the list is still in progress. Per-voxel potential,
                    // pressure and timer handling repeat the streaming loop.
                    do
                    {
                        await Task.Delay(100);
                        // This is the only place addedCount is read, so the stop decision after
                        // the loop uses the controller's last reported value.
                        stageController.GetPrintListProgress(out isPrintInProgress, out addedCount, out processed);

                        if ((processed - processedBefore) > 0)
                        {
                            if (processed < instructions.Count)
                            {
                                potentiostatToolVM.SetDeltaPotential(
                                    Potential.FromMilliVolt(instructions[processed].RelPot),
                                    instructions[processed].Z);
                            }

                            StopTimerAndDisposeCancellationTokenSourceAndCancelToken(tipBreathingTimer);
                            timer.Stop();
                            StartTimerAndCreateCancellationTokenSourceAndToken(tipBreathingTimer);
                            timer.Start();
                        }

                        printProgress.Update(processed);
                        updateProgress(printProgress);
                        printJob.SetInstructionsToProcessed(processed - processedBefore);
                        if ((processed - processedBefore) > 0) ChangePressure(printJob, instructions, processed);
                        processedBefore = processed;
                    } while (addedCount > processed && isPrintInProgress);

                    // Unless a cancel action already marked the run Aborted, the print list is
                    // stopped explicitly. It counts as aborted during printing only when addedCount
                    // still exceeds processed.
                    if (State != IPrintManager.PrintManagerState.Aborted)
                    {
                        stageController.StopPrintList(); // stop bot from printing if there's still data to be executed
                        if (addedCount > processed)
                            State = IPrintManager.PrintManagerState.AbortedDuringPrinting;
                    }

                    // Waits for the runner script to end while the stage lock is still held.
                    stageController.WaitForScriptEnd();
                }
            }
            finally
            {
                // Runs on success, cancel and error alike. The potential is reset first and its
                // failures are swallowed.
                ResetPotentialToReference();
                
                pressureController.SetPrintInProgress(false);
                // Stops the tip breathing timer and cancels and disposes the token that the
                // pressure controller holds.
                StopTimerAndDisposeCancellationTokenSourceAndCancelToken(tipBreathingTimer);
                timer.Stop();
                cancelAction = null;
                logger.Info($"Communication retries: " + retries);
                // Backlash compensation is restored before the retract move. The tip then rises to
                // the start Z plus the highest instruction Z plus SafetyRetractDistance. For
                // example, a highest instruction Z of 20 µm and a safety distance of 50 µm end 70
                // µm above the start height.
                stageController.EnableBacklashCompensation();
                stageController.MoveZ(rawStartPos.Z + instructions.Select(x => x.ToVector3D().Z).Max() +
                                      printJob.SafetyRetractDistance);
                logger.Info("End of PrintAsync");

                // Relies on the IsProcessed flags set by SetInstructionsToProcessed during
                // streaming and draining.
                var printedInstructions =
                    printJob.GetMoveInstructions().Where(x => x.IsProcessed);
                if (printedInstructions.Any())
                {
                    // The bounding box covers processed instructions only, and their coordinates
                    // are treated as micrometers.
                    printJob.ProcessedFileInfo = new ProcessedFileInfo(
                        Length.FromMicrometer(printedInstructions.Max(x => x.X)),
                        Length.FromMicrometer(printedInstructions.Min(x => x.X)),
                        Length.FromMicrometer(printedInstructions.Max(x => x.Y)),
                        Length.FromMicrometer(printedInstructions.Min(x => x.Y)),
                        Length.FromMicrometer(printedInstructions.Max(x => x.Z)),
                        true);

                    var processedMaxZ = Length.FromMicrometer(printedInstructions.Max(x => x.Z));
                    // The worktable keeps the tallest structure printed so far, and it is replaced
                    // only by a strictly higher one.
                    if (worktable.SrcPathAndHeightOfHighestPrintedStructure.Item2 < processedMaxZ)
                    {
                        worktable.SrcPathAndHeightOfHighestPrintedStructure = new Tuple<string, Length>(
                            printJob.SourceFile, processedMaxZ);
                    }
                }
                else
                {
                    // With no processed voxels, an empty info object is stored.
                    printJob.ProcessedFileInfo = new ProcessedFileInfo();
                }
            }
        }
        
        /// <summary>
        /// Resets the consecutive tip breathing count, stops the timer and cancels and disposes the
        /// shared source, so the token given to the pressure controller is cancelled.
        /// </summary>
        private void StopTimerAndDisposeCancellationTokenSourceAndCancelToken(Timer timer)
        {
            pressureController.ResetConsecutiveCount();
            timer.Stop();
            DisposeCancellationSourceAndMaybeCancelToken(true);
        }

        /// <summary>
        /// Counterpart of the stop method. It resets the count, starts the timer and gives the
        /// pressure controller the current or a new token along with the timer.
        /// </summary>
        private void StartTimerAndCreateCancellationTokenSourceAndToken(Timer timer)
        {
            pressureController.ResetConsecutiveCount();
            timer.Start();
            pressureController.SetTipBreathingParameters(CreateCancellationTokenAndSource(),
                timer);
        }

        /// <summary>
        /// Returns how many points the controller accepted. A BotException with error code 40 is
        /// retried up to two times, with a 200 ms blocking sleep each and the caller's counter
        /// incremented each time. A third code-40 failure or any other error code is rethrown. For
        /// example, failing twice and then succeeding adds 2 retries.
        /// </summary>
        private int AddPoints(IEnumerable<Pos3D> points, ref int retryCounter)
        {
            int actuallyAdded = 0;
            var success = false;
            var i = 0;
            do
            {
                try
                {
                    actuallyAdded = stageController.TryAddPoints(points);
                    success = true;
                }
                catch (BotException e)
                {
                    if (e.ErrorCode == 40)
                    {
                        if (i++ < 2)
                        {
                            retryCounter++;
                            Thread.Sleep(200);
                            continue;
                        }
                    }

                    throw;
                }
            } while (!success);

            return actuallyAdded;
        }

        /// <summary>
        /// processed is the index of the next instruction, so nothing is set once every instruction
        /// has executed, when processed equals the count.
        /// </summary>
        private void ChangePressure(PrintJob printJob, IList<MoveInstruction> moveInstructions, int processed)
        {
            var instructionIndex = processed;
            if (instructionIndex >= moveInstructions.Count)
                return;
            var pressure = GetVoxelPressure(printJob, moveInstructions[instructionIndex]);
            pressureController.SetPressure(pressure);
        }

        /// <summary>
        /// Operator correction only fills print-side electrowetting pressure.
        /// Mapping/2.5D/reference pressure must not receive correction.
        /// </summary>
        private Pressure GetVoxelPressure(PrintJob printJob, MoveInstruction moveInstruction)
        {
            // The instruction's own pressure in bar is returned unchanged for non-printing jobs.
            var pressure = moveInstruction.ToBar();
            if (printJob.ProcessType != ProcessTypeEnum.PrintingProcess)
                return pressure;
            return pressureController.ApplyPressureCorrection(pressure);
        }

        /// <see cref="PrintManager"/>
        public void Validate(PrintJobBase printJob)
        {
            // Jobs that are not a PrintJob pass validation without any check.
            var prJob = printJob as PrintJob;

            if (prJob == null)
                return;

            try
            {
                // Files of other process types only get their geometry validated.
                if (prJob.ProcessType != ProcessTypeEnum.PrintingProcess)
                {
                    ValidateMappingJobGeometry(prJob);
                    return;
                }

                var _ = prJob.PrintStructure; // access PrintStructure for its side effects, i.e. known exceptions
                // Rethrows the error recorded on the job with its original stack trace preserved.
                if (prJob.ErrorException != null)
                    ExceptionDispatchInfo.Capture(prJob.ErrorException).Throw();

                // V3 files also have their relative potentials validated against the potentiostat,
                // V2 files skip that check, and any other version is rejected.
                if (prJob.FileVersion == "V3")
                    prJob.ValidateRelativePotentials(potentiostatToolVM);
                else if (prJob.FileVersion != "V2")
                    throw new FileFormatException(
                        $"The first line of the file should start with {"V2"} or {"V3"} to indicate the version of the print file, but it starts with {prJob.FileVersion}.");

                // The start position and then the XY extent of the instructions must lie in the
                // sample area.
                var startPos = prJob.GetStartPos();
                if (!worktable.IsStagePosInSampleArea(startPos))
                    throw new FileFormatException(
                        $@"Start position is not within valid bounds. Print file: '{prJob.SourceFile}'.");

                var moveInstructions = prJob.GetMoveInstructions();
                // An empty file is rejected here, before the Max and Min calls below, which would
                // throw on an empty sequence.
                if (moveInstructions.Count == 0)
                    throw new FileFormatException(
                        $@"The print file '{prJob.SourceFile}' contains no move instructions.");

                if (!AreBoundsWithinSampleArea(startPos,
                        Length.FromMicrometer(moveInstructions.Max(m => m.X)),
                        Length.FromMicrometer(moveInstructions.Max(m => m.Y)),
                        Length.FromMicrometer(moveInstructions.Min(m => m.X)),
                        Length.FromMicrometer(moveInstructions.Min(m => m.Y))))
                    throw new FileFormatException(
                        $"Object has positions outside valid range. Print file: '{prJob.SourceFile}'.");

                // The Z envelope is checked against the stage's Z range.
                prJob.ValidateZEnvelope(stageController.ZRange);
                logger.Info($"Validation passed for print file '{prJob.SourceFile}' ({prJob.FileVersion}, {moveInstructions.Count} move instructions).");
            }
            catch (Exception ex)
            {
                // Every validation failure is logged as a warning naming the file and rethrown
                // unchanged.
                logger.Warn($"Validation failed for '{prJob.SourceFile}': {ex.Message}", ex);
                throw;
            }
        }

        private void ValidateMappingJobGeometry(PrintJob prJob)
        {
            // For non-printing files, the bounds come from the print structure rather than from
            // the move instructions.
            var startPos = prJob.GetStartPos();
            if (!worktable.IsStagePosInSampleArea(startPos))
                throw new FileFormatException($@"Start position is not within valid bounds. Mapping file: '{prJob.SourceFile}'.");

            var printStructure = prJob.PrintStructure;
            if (!AreBoundsWithinSampleArea(startPos, printStructure.MaxX, printStructure.MaxY,
                                           printStructure.MinX, printStructure.MinY))
                throw new FileFormatException($"Object has positions outside valid range. Mapping file: '{prJob.SourceFile}'.");

            logger.Info($"Geometry validation passed for mapping file '{prJob.SourceFile}'; print-file checks skipped ({prJob.ProcessType}).");
        }

        /// <summary>
        /// Offsets the four corners of the XY box by the start position and requires each corner to
        /// lie in the sample area. For example, a start X of 10 mm with a minX of -0.1 mm and a
        /// maxX of 0.2 mm tests X at 9.9 mm and 10.2 mm.
        /// </summary>
        private bool AreBoundsWithinSampleArea(Pos2D startPos, Length maxX, Length maxY, Length minX, Length minY)
        {
            var startPosVector = startPos.ToVector2D();
            var resolvedPoints = new[]
            {
                new Pos2D(minX, minY, worktable.StageCoordinates) + startPosVector,
                new Pos2D(minX, maxY, worktable.StageCoordinates) + startPosVector,
                new Pos2D(maxX, minY, worktable.StageCoordinates) + startPosVector,
                new Pos2D(maxX, maxY, worktable.StageCoordinates) + startPosVector
            };

            return resolvedPoints.All(p => worktable.IsStagePosInSampleArea(p));
        }

        private void StartLogging(PrintLogger printLogger)
        {
            // The logs are initialized before device capture starts, so the capture callback
            // writes into ready logs.
            printLogger.InitializeLogs();
            stageController.BeginDeviceCapture(printLogger.AppendToLogAndUpdate3DPreview);
        }

        /// <summary>
        /// Capture is closed before finalizing so no data is appended afterwards. An exception here
        /// is logged and rethrown out of ExecutePrintRunAsync's finally block, skipping the steps
        /// after it there.
        /// </summary>
        private void StopLogging(PrintLogger printLogger, PrintProperties properties, PrintJob printJob)
        {
            try
            {
                stageController.CloseDeviceStreamCapture();
                printLogger.FinalizeLogs(properties, printLogger.PrintStart, printJob);

            }
            catch (Exception e)
            {
                logger.Error("Error while finalizing print log", e);
                throw;
            }
        }

        /// <summary>
        /// Copies the job parameters and worktable geometry at the start of the run. OffsetX and
        /// OffsetY are the probe origin expressed in stage coordinates, and durations are written
        /// in minutes with four decimals in invariant culture.
        /// </summary>
        private PrintProperties GetPrintProperties(PrintJob printJob)
        {
            var probeOriginToStageOrigin = worktable.ProbeCoordinates.Origin
                .To(worktable.StageCoordinates);

            var printProperties = new PrintProperties()
            {
                ApproachDetectionThreshold = printJob.ApproachDetectionThreshold,
                InitialRetractDistance = printJob.InitialRetractDistance,
                InitialApproachSpeed = printJob.InitialApproachSpeed,
                ThresholdStandard = printJob.ThresholdStandard,
                ThresholdStandardIdle = printJob.ThresholdStandardIdle,
                ThresholdSensitive = printJob.ThresholdSensitive,
                ThresholdSensitiveMax = printJob.ThresholdSensitiveMax,
                ThresholdSensitiveMin = printJob.ThresholdSensitiveMin,
                TriggerEstimate = printJob.TriggerEstimate,
                MuteAfterStageMotion = printJob.MuteAfterStageMotion,
                DetectionWindowStandardSize = printJob.DetectionWindowStandard,
                DetectionWindowStandardIdleSize = printJob.DetectionWindowStandardIdle,
                SafetyRetractDistance = printJob.SafetyRetractDistance,
                PrintRetractDistance = printJob.PrintRetractDistance,
                VoxelRetractHeight = printJob.VoxelRetractHeight,
                TranslationX = printJob.Translation.X,
                TranslationY = printJob.Translation.Y,
                Rotation = printJob.RotationAngle,
                RotationCenterX = printJob.RotationCenter.X,
                RotationCenterY = printJob.RotationCenter.Y,
                OffsetX = probeOriginToStageOrigin.X,
                OffsetY = probeOriginToStageOrigin.Y,
                TopCameraOffsetX = worktable.TopCameraOffset.X,
                TopCameraOffsetY = worktable.TopCameraOffset.Y,
                WaitTimeBeforeApproach = printJob.WaitTimeBeforeApproach,
                DevModeActive = developmentModeActive,
                TipType = deviceManager.Bot.ActiveCantilever.Type ?? string.Empty,
                TipSerial = cantileverSettings.IontipID.ToString() ?? string.Empty,
                Ionink = string.Empty, // To be filled after the print process finished
                DepositionPotential = string.Empty, // To be filled after the print process finished
                DepositionCurrent = string.Empty, // To be filled after the print process finished
                PotentialStepPerHour = "0",
                Layout = printJob.PrintStructure.GetLayoutNameIfPresent(),
                PrintfileDate = GetPrintfileDateOrEmptyString(printJob),
                Substrate = StoringAndRestoringData.SubstrateName,
                TimeoutDuration = printJob.TimeoutDuration.ToMinutes().ToString("F4", CultureInfo.InvariantCulture),
                TimeoutAction = printJob.TimeOutAction?.ToString() ?? string.Empty,
                TipBreathingTimeoutAction = printJob.TipBreathingTimeOutAction?.ToString() ?? "No",
                TipBreathingTimeoutDuration = printJob.TipBreathingTimeoutDuration.ToMinutes().ToString("F4", CultureInfo.InvariantCulture),
                TipBreathingNegativePressure = printJob.PressureNegative.ToMillibar().ToString("F4", CultureInfo.InvariantCulture),
                TipBreathingNegativePressureHoldTime =
                    printJob.NegativePressureHoldTime.TotalMinutes.ToString("F4", CultureInfo.InvariantCulture),
                TipBreathingPositivePressure = printJob.PressurePositive.ToMillibar().ToString("F4", CultureInfo.InvariantCulture),
                TipBreathingPositivePressureHoldTime =
                    printJob.PositivePressureHoldTime.TotalMinutes.ToString("F4", CultureInfo.InvariantCulture),
                TipBreathingMaxConsecutiveBreaths = printJob.MaxConsecutiveTipBreaths.ToString(),
                TipBreathingMaxPerProbeBreaths = printJob.MaxPerProbeTipBreaths.ToString(),
                TipBreathingMaxPerPrintListBreaths = printJob.MaxPerPrintListTipBreaths.ToString(),
                ChamberID = environment.ChamberInfo.ChamberID,
                RelPotNotAppliedVoxelCount = printJob.LastRelPotCheck?.NotAppliedCount ?? 0
            };

            return printProperties;
        }

        /// <summary>
        /// Returns the PrintfileDate hashtag parameter of the print structure, or an empty string
        /// when the file has none.
        /// </summary>
        private string GetPrintfileDateOrEmptyString(PrintJob printJob)
        {
            return printJob.PrintStructure.HashtagParameters.TryGetValue("PrintfileDate", out var printfileDate) ? printfileDate : string.Empty;
        }

        /// <summary>
        /// X and Y come from the approach position converted to stage coordinates. Z is the
        /// controller's last approach Z, read in millimeters.
        /// </summary>
        private Pos3D CalculateRawStartPos(Pos2D approachPos, Length initialRetractDistance)
        {
            logger.Info("Start of CalculateRawStartPos");

            var currentStageZ = Length.FromMillimeter(deviceManager.Bot.AcsGetLastApproachZ());

            approachPos = approachPos.To(worktable.StageCoordinates);

            var startPos = new Pos3D(approachPos.X, approachPos.Y, currentStageZ, approachPos.CoordinateSystem);

            logger.Info($"Raw start position: {startPos}");

            logger.Info("End of CalculateRawStartPos");

            return startPos;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the State setter raises the
        /// event for State.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region clean up

        /// <inheritdoc />
        public void Dispose()
        {
            // Finalization is suppressed because all cleanup happens in Dispose(bool).
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Makes repeated Dispose calls do nothing.
        /// </summary>
        private bool disposed;

        /// <inheritdoc />
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            // Cancels the token held by the pressure controller before disposing the shared
            // source.
            if (disposing)
                DisposeCancellationSourceAndMaybeCancelToken(true);

            disposed = true;
        }

        #endregion
    }
}
