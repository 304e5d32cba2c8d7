/*
 * Prepares and runs a substrate mapping pass over the worktable's active point sequence. PrepareUI
 * checks that a sequence exists and that every point lies in the sample area, subscribes the
 * enable handlers once through InitCommands, and enables the Map button only while the substrate
 * and chamber ID are confirmed and no mapping or printing run is active. InitFields seeds the
 * editable parameters from the stored mapping settings. PerformAction turns the unconsumed points
 * into a row-by-row serpentine list of moves at MapHeight, writes it to a temp file and runs it as
 * a print job with three log files. Afterwards, whether the run succeeds or fails, it restores the
 * UI and the buffer mode and retracts the bot.
 */
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Base.Commands;
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.PPI;
using Telvanex.Settings;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Telvanex.Actions.Print3D
{
    public class MappingAction : Printing3DActionBase
    {
        private static readonly string[] ValidFileExtensions = new[] { ".csv", ".txt" };

        public MappingAction()
            : base("Mapping")
        {
            // The command parameter is ignored; any invocation cancels the running action.
            AbortCmd = new DelegateCmd(_ => Cancel());
            OkButtonString = "Map";
            Should3DViewBePresented = false;
            // Assigns the backing field directly, so no change notification is raised during
            // construction.
            useTimestampInFileName = true;
        }

        public ICommand AbortCmd { get; }
        public QuantifiedValueLength MapHeight { get; private set; }
        public bool UseTimestampInFileName
        {
            get { return useTimestampInFileName; }
            set
            {
                useTimestampInFileName = value;
                NotifyPropertyChanged("UseTimestampInFileName");
            }
        }

        /// <summary>
        /// Mirrors the shared in-progress event and keeps the Map button disabled while any mapping
        /// or printing run is active.
        /// </summary>
        bool isMappingOrPrintingInProgress;
        /// <summary>
        /// Guards InitCommands so that repeated PrepareUI calls do not subscribe the handlers
        /// again.
        /// </summary>
        private bool areCommandsInitialized;

        /// <summary>
        /// Handler for the shared IsMappingOrPrintingInProgress event. It stores the flag first,
        /// because the other two enable handlers read it.
        /// </summary>
        private void MultiUsedFunctions_ArePrintingAndMappingEnabled(bool isInProgress)
        {
            isMappingOrPrintingInProgress = isInProgress;
            IsOkButtonEnabled = substrateNameClass.IsSubstrateConfirmed && !isMappingOrPrintingInProgress && chamberInfo.IsChamberIDConfirmed;
        }
        private void ChamberInfo_IsChamberIDConfirmedChanged(bool isConfirmed)
        {
            // The event argument and the current chamber property are both required, together with
            // substrate confirmation and no active run.
            IsOkButtonEnabled = isConfirmed && substrateNameClass.IsSubstrateConfirmed && !isMappingOrPrintingInProgress && chamberInfo.IsChamberIDConfirmed;
        }


        public ICommand ShowMappingParamConfigDialogCmd { get; protected set; }
        private bool useTimestampInFileName;
        private FunctionsUsedInPrinting3DAndListTool multiUsedFunctions;

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            // Runs before the sequence checks below, so the handlers are wired even when PrepareUI
            // then throws.
            InitCommands(e.MultiUsedFunctions);
            Description = new MappingDescription();
            // check if the initial sequence is OK (all positions must be in reach etc.)

            e.DeviceManager.EnsureBotIsPresent();
            PointSequence seq = e.Worktable.ActivePointSequence;
            if (seq == null)
            {
                // The reachable-area overlay is hidden before throwing, so it does not stay
                // visible after the error.
                toolPool.GetTool<AccessiblePlateAreaTool>().Hide();
                throw new Exception("No position were defined");
            }
            // All returns true for a sequence with no points, so an empty but non-null sequence
            // passes this check.
            if (!seq.GetAllPoints().All(p => e.Worktable.IsStagePosInSampleArea(p.Position)))
            {
                toolPool.GetTool<AccessiblePlateAreaTool>().Hide();
                throw new Exception("Cannot reach all selected positions");
            }

            seq.Initialize("");
            CurrentState = "Press 'Map' to approach on " + seq.Count + " points";
            IsOkButtonEnabled = substrateNameClass.IsSubstrateConfirmed && !isMappingOrPrintingInProgress && chamberInfo.IsChamberIDConfirmed;
            ShowMappingParamConfigDialogCmd = new DelegateCommand(_ => ShowMappingParamConfigDialog());
            UpdateParamSummary(this, EventArgs.Empty);

            // CreateDirectory does nothing if the directory already exists. It ensures that the
            // map and log files written by PerformAction have a target folder.
            Directory.CreateDirectory(settingsHandler.SystemSettings.SubstrateMapsExportDirectory);
        }

        private void SubstrateConfirmationChanged(bool change)
        {
            // Uses the event argument as the substrate state and keeps the other two conditions.
            IsOkButtonEnabled = change && !isMappingOrPrintingInProgress && chamberInfo.IsChamberIDConfirmed;
        }

        public FunctionsUsedInPrinting3DAndListTool MultiUsedFunctions
        {
            get => multiUsedFunctions;
        }
        /// <summary>
        /// Stores the shared functions object that PerformAction later uses to announce the start
        /// and end of a run. It also subscribes the three handlers that recompute
        /// IsOkButtonEnabled.
        /// </summary>
        public void InitCommands(FunctionsUsedInPrinting3DAndListTool multiUsedFunctions)
        {
            if (areCommandsInitialized) return;

            this.multiUsedFunctions = multiUsedFunctions;
            this.multiUsedFunctions.IsMappingOrPrintingInProgress += MultiUsedFunctions_ArePrintingAndMappingEnabled;
            chamberInfo.ChamberIDConfirmationChange += ChamberInfo_IsChamberIDConfirmedChanged;
            SubstrateNameClass.SubstrateConfirmationChange += SubstrateConfirmationChanged;

            areCommandsInitialized = true;
        }

        protected override void InitFields()
        {
            // Each parameter starts from the stored instrument value and is limited to the
            // matching range from MappingSettingsV1.
            MappingSettingsV1 settings = settingsHandler.InstrumentSettings.MappingSettings;
            DetectionWindowStandard = new QuantifiedValueType<byte>("Detection Window Standard", settings.DetectionWindowStandard, MappingSettingsV1.DetectionWindowRange);
            DetectionWindowStandardIdle = new QuantifiedValueType<byte>("Detection Window Standard Idle", settings.DetectionWindowStandardIdle, MappingSettingsV1.DetectionWindowRange);
            InitialApproachSpeed = new QuantifiedValueVelocity("Initial Approach Speed", settings.InitialApproachSpeed, MappingSettingsV1.ApproachSpeedRange);
            ApproachDetectionThreshold = new QuantifiedValueDeflection("Approach Detection Threshold", settings.ApproachDetectionThreshold, MappingSettingsV1.DeflectionRange);
            InitialRetractDistance = new QuantifiedValueLength("Initial Retract Height", settings.InitialRetractHeight, MappingSettingsV1.InitialRetractHeightRange);
            RecordLogFiles = new QuantifiedSelectionR<string>("Record Log Files", settings.RecordLogFiles ? LoggingYes : LoggingNo, new[] { LoggingYes, LoggingNo });
            PrintRetractDistance = new QuantifiedValueLength("Print Retract Distance", settings.PrintRetractDistance, MappingSettingsV1.PrintRetractDistanceRange);
            SafetyRetractDistance = new QuantifiedValueLength("Safety Retract Distance", settings.SafetyRetractDistance, MappingSettingsV1.SafetyRetractDistanceRange);
            WaitTimeBeforeApproach = new QuantifiedValueTime("Wait Time Before Approach", settings.WaitTimeBeforeApproach, MappingSettingsV1.WaitTimeRange);
            VoxelRetractHeight = new QuantifiedValueLength("Retract Height", settings.VoxelRetractHeight, MappingSettingsV1.VoxelRetractHeightRange);
            TimeOutDuration = new QuantifiedValueTime("Time Out Duration", settings.TimeOutDuration, MappingSettingsV1.TimeOutRange);
            // Seeded from the same TimeOutDuration setting and label as TimeOutDuration.
            TipBreathingTimeOutDuration = new QuantifiedValueTime("Time Out Duration", settings.TimeOutDuration, MappingSettingsV1.TimeOutRange);
            MapHeight = new QuantifiedValueLength("Map Height", settings.MapHeight, MappingSettingsV1.MapHeightRange);
            ThresholdStandard = new QuantifiedValueDeflection("Detection Threshold Standard", settings.ThresholdStandard, MappingSettingsV1.DeflectionRange);
            ThresholdStandardIdle = new QuantifiedValueDeflection("Detection Threshold Standard Idle", settings.ThresholdStandardIdle, MappingSettingsV1.DeflectionRange);
            ThresholdSensitive = new QuantifiedValueDeflection("Detection Threshold Sensitive", settings.ThresholdSensitive, MappingSettingsV1.DeflectionRange);
            ThresholdSensitiveMax = new QuantifiedValueDeflection("Detection Threshold Sensitive Max", settings.ThresholdSensitiveMax, MappingSettingsV1.DeflectionRange);
            ThresholdSensitiveMin = new QuantifiedValueDeflection("Detection Threshold Sensitive Min", settings.ThresholdSensitiveMin, MappingSettingsV1.DeflectionRange);
            TriggerEstimate = new QuantifiedValueType<ushort>("Trigger Estimate", settings.TriggerEstimate, MappingSettingsV1.TriggerEstimateRange);
            MuteAfterStageMotion = new QuantifiedValueType<byte>("Mute After Stage Motion", settings.MuteAfterStageMotion, MappingSettingsV1.MuteAfterStageMotionRange);
            // The lambda reads the settingsList field when it is clicked, so it expands the list
            // built by the latest ShowMappingParamConfigDialog call.
            ShowAdvancedObjects = new ShowMoreInfo("Show Advanced Parameters", new DelegateCommand(_ => AddAdvancedParameters(settingsList)));

            // These three subscriptions keep ParamSummary current when the user edits any value
            // that the summary shows.
            ApproachDetectionThreshold.PropertyChanged += UpdateParamSummary;
            PrintRetractDistance.PropertyChanged += UpdateParamSummary;
            SafetyRetractDistance.PropertyChanged += UpdateParamSummary;
            ParamSummary = $"Approach: {ApproachDetectionThreshold.QuantifiedValue}, PRD: {PrintRetractDistance.QuantifiedValue}, SRD: {SafetyRetractDistance.QuantifiedValue}";
        }
        /// <summary>
        /// Rebuilds the one-line summary from the current quantified values, for example "Approach:
        /// &lt;threshold&gt;, PRD: &lt;distance&gt;, SRD: &lt;distance&gt;".
        /// </summary>
        protected virtual void UpdateParamSummary(object sender, EventArgs e)
        {
            ParamSummary = $"Approach: {ApproachDetectionThreshold.QuantifiedValue}, PRD: {PrintRetractDistance.QuantifiedValue}, SRD: {SafetyRetractDistance.QuantifiedValue}";
        }

        protected override void PrepareBusyUI(Environment e)
        {
            base.PrepareBusyUI(e);
            Description = new MappingBusyDescription();
        }

        protected override void PerformAction(Environment e)
        {
            // Substrate editing and the dropdowns are locked before the run starts. Broadcasting
            // true then disables the Map button through
            // MultiUsedFunctions_ArePrintingAndMappingEnabled.
            substrateNameClass.SubstrateEditingEnabled = false;
            base.PerformAction(e);
            e.EnableDisableDropdowns(false);
            multiUsedFunctions.IsMappingOrPrintingInProgress.Invoke(true);
            try
            {
                PrintJob printJob = GeneratePrintJob(e.Worktable.ActivePointSequence, SubstrateName, "mapfile.csv");

                string mapFileDestination = settingsHandler.SystemSettings.SubstrateMapsExportDirectory;
                string tmpDestination = dataManager.GetTmpDir().FullName;
                // The detector is sized from the bot's sampling frequency and the number of moves
                // in the job.
                VoxelDetector detector = new VoxelDetector(deviceManager.Bot.ScriptingSamplingFrequency, printJob.PrintStructure.GetMoveInstructions().Count);
                DateTime beginning = DateTime.Now;
                string mapFile = SubstrateName + "_mapfile";
                // All three log files share the same start timestamp and are named after the
                // substrate, so the files of one run can be matched together.
                List<PrintLogFile> logFiles = new List<PrintLogFile>
                {
                    new MappingLogFile(mapFileDestination, tmpDestination, MappingLogFile.GenerateFileName(beginning, SubstrateName + "_mapdata.csv"), printJob.GetMoveInstructions(), printJob.GetStartPos(), printJob.PrintStructure.HashtagParameters),
                };
                logFiles.AddRange(new List<PrintLogFile>()
                {
                    new PropertiesLogFile(mapFileDestination, tmpDestination, PropertiesLogFile.GetLogFileName(beginning, mapFile)),
                    new DeflectionLogFile(mapFileDestination, tmpDestination, DeflectionLogFile.GetLogFileName(beginning, mapFile), developmentModeActive)
                });

                PrintLogger logger = new PrintLogger(detector, printJob.GetMoveInstructions().Count, logFiles, beginning);

                // Buffer5 data is tracked only for the duration of the run. Both the catch and the
                // finally switch it back to ignore.
                e.DeviceManager.Bot.SetBuffer5Mode(Buffer5Mode.TrackingBuffer5Data);

                // If no activity occurs within TimeOutDuration, the mapping is cancelled. The
                // tip-breathing timeout is given an action that does nothing.
                printJob.UpdateTimeoutConfiguration(TimeOutDuration.QuantifiedValue,
                    new TimeOutAction(() => Cancel()),
                    TipBreathingTimeOutDuration.QuantifiedValue,
                    new TimeOutAction(() => { }));

                // Blocks this thread until the asynchronous job has finished, so the finally block
                // runs only after the job ends.
                RunPrintJobAsync(printJob, logger, ProcessTypeEnum.MappingProcess).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // Resets the buffer mode before the exception is rethrown to the caller.
                e.DeviceManager.Bot.SetBuffer5Mode(Buffer5Mode.IgnoreBuffer5Data);
                throw;
            }
            finally
            {
                substrateNameClass.SubstrateEditingEnabled = true;
                e.EnableDisableDropdowns(true);
                e.DeviceManager.Bot.SetBuffer5Mode(Buffer5Mode.IgnoreBuffer5Data);
                CurrentState = "Retracting to safe distance";
                // Adds SafetyRetractDistance to the current Z, so the tip leaves the surface even
                // after a failed or cancelled run.
                BotChauffeur.AddSafetyRetractDistanceToCurrentZ(deviceManager.Bot, SafetyRetractDistance);
                // Announced last, so the Map button can be re-enabled only after the retract has
                // been issued.
                multiUsedFunctions.IsMappingOrPrintingInProgress.Invoke(false);
            }
        }

        private PrintJob GeneratePrintJob(PointSequence pointSequence, string substrateName, string fileNameWithExtension)
        {
            // The substrate name is stored in the structure's hashtag parameters and travels with
            // the written file.
            PrintStructure printStructure = GeneratePrintStructure(pointSequence);
            printStructure.HashtagParameters["Substrate"] = substrateName;
            PrintStructureFileWriter printStructureFileWriter = new PrintStructureFileWriter(worktable.StageCoordinates);
            string pth = Path.Combine(dataManager.GetTmpDir().ToString(), fileNameWithExtension);
            // The structure is written to a temp file and then read back through
            // PrintStructureFileReader, so the job runs from the file contents.
            printStructureFileWriter.Write(printStructure, pth, ProcessTypeEnum.MappingProcess);
            // In development mode a PrintJob that also receives the map export directory is built;
            // otherwise a TempPrintJob is built from the temp file only.
            if (developmentModeActive)
            {
                return new PrintJob(pth, settingsHandler.SystemSettings.SubstrateMapsExportDirectory,
                    new PrintStructureFileReader(worktable), ProcessTypeEnum.MappingProcess,
                    worktable.StageCoordinates);
            }
            return new TempPrintJob(pth, new PrintStructureFileReader(worktable), ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
        }

        private PrintStructure GeneratePrintStructure(PointSequence pointSequence)
        {
            // Sorting by X and then by Y fixes the order of points within each row and decides
            // which Y row appears first.
            IOrderedEnumerable<Pos2D> stagePositions = pointSequence.GetUnconsumedPoints().
                Select(p => p.Position.To(worktable.StageCoordinates))
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y);

            // The first sorted point becomes the origin, and all moves are relative to it. First
            // throws if no unconsumed points remain, and PerformAction's catch then rethrows.
            Pos2D startPos = stagePositions.First();
            List<MoveInstruction> instructions = new List<MoveInstruction>();
            bool alternate = false;
            // Rows are formed from points with equal Y, in order of each Y's first appearance, and
            // each row is ordered by ascending X. For example, the points (0,0), (100,0), (0,100)
            // and (100,100) µm give row Y=0 as (0,0),(100,0) and the reversed row Y=100 as
            // (100,100),(0,100).
            foreach (var group in stagePositions.GroupBy(p => p.Y))
            {
                // Each move has X and Y relative to the start point, Z fixed at MapHeight, zero
                // pressure, and no voxel detected yet.
                IEnumerable<MoveInstruction> instructionsForLine = group.Select(p => p - startPos.ToVector2D()).Select(p => new MoveInstruction(p.X.ToMicrometer(), p.Y.ToMicrometer(), MapHeight.QuantifiedValue.ToMicrometer(), 0, VoxelDetection.VoxelWasNotDetectedYet));
                if (alternate)
                    instructions.AddRange(instructionsForLine.Reverse());
                else
                    instructions.AddRange(instructionsForLine);
                // Reversing every second row produces a serpentine path, so each row starts at the
                // end nearest to where the previous row finished.
                alternate = !alternate;
            }

            // The hashtag dictionary starts empty; GeneratePrintJob adds the substrate entry
            // afterwards.
            return new PrintStructure(startPos, instructions, new Dictionary<string, string>());
        }
        protected override void AddAdvancedParameters(SettingsListVM settingsList)
        {
            settingsList.Add(ThresholdStandard);
            settingsList.Add(ThresholdStandardIdle);
            settingsList.Add(ThresholdSensitive);
            settingsList.Add(ThresholdSensitiveMax);
            settingsList.Add(ThresholdSensitiveMin);
            settingsList.Add(TriggerEstimate);
            settingsList.Add(DetectionWindowStandard);
            settingsList.Add(DetectionWindowStandardIdle);
            settingsList.Add(InitialApproachSpeed);
            settingsList.Add(MuteAfterStageMotion);
            settingsList.Add(RecordLogFiles);
            settingsList.Add(ApproachDetectionThreshold);
            settingsList.Add(InitialRetractDistance);
            settingsList.Add(PrintRetractDistance);
            settingsList.Add(SafetyRetractDistance);
            settingsList.Add(WaitTimeBeforeApproach);
            // Removes the "Show Advanced Parameters" entry once the advanced parameters are shown,
            // so they cannot be added to the same list twice.
            settingsList.Remove(ShowAdvancedObjects);
        }

        private void ShowMappingParamConfigDialog()
        {
            // A new list is built on every call, so each dialog opens with only the basic
            // parameters and the expand button.
            settingsList = new SettingsListVM
            {
                MapHeight,
                VoxelRetractHeight,
                TimeOutDuration,
                ShowAdvancedObjects
            };
            // In the development flavor the advanced parameters appear at once, and the expand
            // button is removed.
            if (flavor == SoftwareFlavor.Development)
                AddAdvancedParameters(settingsList);

            var listView = new System.Windows.Controls.ListView
            {
                ItemContainerStyle = Application.Current.Resources["ParametersWithSeparator"] as Style,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Application.Current.Resources["ExaMenu2"] as Brush,
                ItemsSource = settingsList
            };

            ShowConfigDialog(listView, "Parameters");
        }

        protected override void UpdateTimeOutSummary(object sender, EventArgs e)
        {
            // The message uses the raw Value of TimeOutDuration, not its QuantifiedValue.
            TimeOutSummary = $"After {TimeOutDuration.Value} of inactivity, abort the mapping process.";
        }
    }
}
