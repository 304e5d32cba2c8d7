using Telvanex.Actions.Print3D;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Base;
using Telvanex.Base.Commands;
using Telvanex.Base.Controls;
using Telvanex.Classes;
using Telvanex.Classes.Models;
using Telvanex.Controls.Dialogs;
using Telvanex.Controls.Overlay;
using Telvanex.Data;
using Telvanex.Devices;
using Telvanex.PPI;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Telvanex.Tools
{
    /// <summary>
    /// MappingViewModel
    /// </summary>
    public class MappingVM : INotifyPropertyChanged, IErrorProvider
    {
        /// <summary>
        /// Name of the current substrate, kept in step by SubstrateNameChanged. Map uses it as the
        /// prefix of its log file names and writes it into each job's Substrate hashtag parameter.
        /// </summary>
        private string SubstrateName = "";

        #region VisibilityOfProgress
        /// <summary>
        /// Set to Visible for each job that Map processes and back to Hidden in Map's finally
        /// block, so the progress display disappears even after a failure.
        /// </summary>
        private Visibility visibilityOfProgress = Visibility.Hidden;

        public Visibility VisibilityOfProgress
        {
            get
            {
                return visibilityOfProgress;
            }
            set
            {
                visibilityOfProgress = value;
                NotifyPropertyChanged(nameof(VisibilityOfProgress));
            }
        }
        #endregion
        #region AverageVoxelTime
        /// <summary>
        /// Progress figure that Map resets to zero at the start of each job. Like the other
        /// progress setters, it raises PropertyChanged only when the new value differs from the
        /// stored one.
        /// </summary>
        public double AverageVoxelTime
        {
            get
            {
                return averageVoxelTime;
            }
            protected set
            {
                if (Equals(averageVoxelTime, value))
                    return;

                averageVoxelTime = value;
                NotifyPropertyChanged(nameof(AverageVoxelTime));
            }
        }
        #endregion
        #region AverageVoxelTimeLast10Voxels
        /// <summary>
        /// Filled by UpdateProgress once more than ten move instructions have been processed, and
        /// zero before that.
        /// </summary>
        public double AverageVoxelTimeLast10Voxels
        {
            get
            {
                return averageVoxelTimeLast10Voxels;
            }
            protected set
            {
                if (Equals(averageVoxelTimeLast10Voxels, value))
                    return;

                averageVoxelTimeLast10Voxels = value;
                NotifyPropertyChanged(nameof(AverageVoxelTimeLast10Voxels));
            }
        }
        #endregion
        #region AveragePrintSpeedLast10Voxels
        /// <summary>
        /// UpdateProgress computes this as the current move instruction's ZHeightFromLast10Voxels
        /// divided by LastTenVoxelsPrintDuration in seconds, or sets it to zero when that height is
        /// zero.
        /// </summary>
        public double AveragePrintSpeedLast10Voxels
        {
            get
            {
                return averagePrintSpeedLast10Voxels;
            }
            protected set
            {
                if (Equals(averagePrintSpeedLast10Voxels, value))
                    return;

                averagePrintSpeedLast10Voxels = value;
                NotifyPropertyChanged(nameof(AveragePrintSpeedLast10Voxels));
            }
        }
        #endregion
        #region LastNVoxels
        /// <summary>
        /// Takes the LatestProgress value of each progress report that the PrintManager passes to
        /// UpdateProgress.
        /// </summary>
        public int LastNVoxels
        {
            get
            {
                return lastNVoxels;
            }
            protected set
            {
                if (Equals(lastNVoxels, value))
                    return;

                lastNVoxels = value;
                NotifyPropertyChanged(nameof(LastNVoxels));
            }
        }
        #endregion  
        #region LastNVoxelTime
        /// <summary>
        /// Map resets this to zero at the start of each job together with the other progress
        /// figures.
        /// </summary>
        public double LastNVoxelTime
        {
            get
            {
                return lastNVoxelTime;
            }
            protected set
            {
                if (Equals(lastNVoxelTime, value))
                    return;

                lastNVoxelTime = value;
                NotifyPropertyChanged(nameof(LastNVoxelTime));
            }
        }
        #endregion  
        private double averageVoxelTimeLast10Voxels;
        private double averageVoxelTime;
        private double averagePrintSpeedLast10Voxels;
        private double lastNVoxelTime;
        private int lastNVoxels;

        #region CurrentState
        /// <summary>
        /// Status text for the user. SetCurrentState writes fixed phase texts, while UpdateProgress
        /// replaces them with a processed/count summary while points are being printed.
        /// </summary>
        private string currentState = "";

        public string CurrentState
        {
            get
            {
                return currentState;
            }
            set
            {
                currentState = value;
                NotifyPropertyChanged(nameof(CurrentState));
            }
        }

        #endregion

        #region OnxCoordinates to Plot
        /// <summary>
        /// Callbacks supplied by the view. DrawPlotX receives horizontal results and DrawPlotY
        /// receives vertical ones, each together with the approach position; Map invokes the two
        /// Clear callbacks before it starts.
        /// </summary>
        public Action DrawPlotX1;
        public Action<IList<MoveInstruction>, Vector2D> DrawPlotX;
        public Action<IList<MoveInstruction>, Vector2D> DrawPlotY;
        public Action ClearPlotX;
        public Action ClearPlotY;
        #endregion

        #region Select Position to transfer to Target
        ///<summary>X-position that determines the point that has to be transfered into the target</summary>
        private double xAxisSelection;

        /// <summary>
        /// Backing field of IsLoadingMapEnabled, which becomes true once the worktable has reported
        /// substrate coordinates.
        /// </summary>
        public bool isLoadingMapEnabled;
        #endregion

        /// <summary>
        /// adds a marker to the plot at the x value selected in the other chart's SelectionChanged event
        /// </summary>
        public Action<double> SelectionChangedX;

        /// <summary>
        /// adds a marker to the plot at the y value selected in the other chart's SelectionChanged event
        /// </summary>
        public Action<double> SelectionChangedY;

        #region YCoordinates to Plot
        ///<summary>Y-position that determines the point that has to be transfered into the target</summary>
        private double yAxisSelection;

        private bool isMappingFileLoaded;

        /// <summary>
        /// Stage X position in micrometres of the point to transfer. Setting it also calls
        /// SelectionChangedX so the other chart can mark the value. LoadMap initialises it with the
        /// file's target point converted to stage coordinates.
        /// </summary>
        public double XAxisSelection
        {
            get
            {
                return xAxisSelection;
            }
            set
            {
                xAxisSelection = value;
                SelectionChangedX?.Invoke(XAxisSelection);
                NotifyPropertyChanged(nameof(XAxisSelection));
            }
        }

        public bool IsLoadingMapEnabled
        {
            get
            {
                return isLoadingMapEnabled;
            }
            set
            {
                isLoadingMapEnabled = value;
                NotifyPropertyChanged(nameof(IsLoadingMapEnabled));
            }
        }

        /// <summary>
        /// Works like XAxisSelection, except that the notification is raised before
        /// SelectionChangedY is invoked.
        /// </summary>
        public double YAxisSelection
        {
            get
            {
                return yAxisSelection;
            }
            set
            {
                yAxisSelection = value;
                NotifyPropertyChanged(nameof(YAxisSelection));
                SelectionChangedY?.Invoke(YAxisSelection);
            }
        }

        /// <summary>
        /// Becomes true only after LoadMap has built and range-checked every line job.
        /// PerformOnLoad redraws the preview only when it is set, and a failed load, a failed
        /// transfer or new substrate coordinates set it back to false.
        /// </summary>
        public bool IsMappingFileLoaded
        {
            get
            {
                return isMappingFileLoaded;
            }
            set
            {
                isMappingFileLoaded = value;
                NotifyPropertyChanged(nameof(IsMappingFileLoaded));
            }
        }
        #endregion

        /// <summary>
        /// Refreshed by the constructor's CanExecuteChanged handler on the shared move command, so
        /// this flag follows that command's CanExecute rather than any work done in this class.
        /// </summary>
        private bool isMovementCmdNotExecuting = true;
        /// <summary>
        /// Indicates whether the command that moves to the map start position can currently be executed.
        /// </summary>
        /// <remarks>The property is used to disable the "Go to Map" button</remarks>
        public bool IsMovementCmdNotExecuting
        {
            get
            {
                return isMovementCmdNotExecuting;
            }
            set
            {
                isMovementCmdNotExecuting = value;
                NotifyPropertyChanged(nameof(IsMovementCmdNotExecuting));
            }
        }

        /// <summary>
        /// Entry points for the charts. Both go through the property setters, so a selection also
        /// raises the change notification and the marker callback for the other chart.
        /// </summary>
        public void SetSelectedValuesX(double X)
        {
            XAxisSelection = X;
        }

        public void SetSelectedValuesY(double Y)
        {
            YAxisSelection = Y;
        }

        #region Revert to older Substrate center
        /// <summary>
        /// Snapshot that TransferPoint takes before it changes the substrate offset, and that
        /// RevertToOldMappingAndRotationCenter writes back. Both fields keep their default values
        /// until the first transfer; the revert button starts disabled and is enabled only after a
        /// transfer has completed.
        /// </summary>
        private Pos2D LastSavedCenterOfSubstrateCoordSystem;
        private Angle LastSavedRotationAngle;

        /// <summary>
        /// revert to older substrate center from last "Transfer" from mapping to target
        /// </summary>
        private void RevertToOldMappingAndRotationCenter()
        {
            // Hands the saved center and angle back with the same final flag that TransferPoint
            // uses, then disables the button so the same snapshot is not applied a second time.
            worktable.SetSubstrateOffsetAndAngle(new Vector2D(LastSavedCenterOfSubstrateCoordSystem.X, LastSavedCenterOfSubstrateCoordSystem.Y), LastSavedRotationAngle, true);
            IsRevertButtonEnabled = false;
        }
        #endregion

        #region Transfer point from Mapping Tool to Target
        /// <summary>
        /// changes substrate center so that the selected point (XAxisSelection, YAxisSelection) on the mapping is transformed onto the starting Point of the target
        /// </summary>
        public void TransferPoint()
        {
            // All arithmetic is in micrometres. The file's target position is rotated
            // counterclockwise about the origin by the stored stage angle, and the new substrate
            // center is the selected point minus that rotated vector. Example: target (100, 0),
            // angle 90° and selection (500, 500) give a rotated target of (0, 100) and a new
            // center of (500, 400).
            try
            {
                // rotated Vector of the Print File
                double PrintFileX = TargetPositionOfPrintFile.X.ToMicrometer();
                double PrintFileY = TargetPositionOfPrintFile.Y.ToMicrometer();
                Vector2D PrintFile_XY_rotated = RotateCounterclockwise(PrintFileX, PrintFileY, Vector2D.Zero, rotationAngleStageControl);

                // position of the center of mapping substrate
                LastSavedCenterOfSubstrateCoordSystem = new Pos2D(centerSubstrateCoordinateSystem.X, centerSubstrateCoordinateSystem.Y, worktable.StageCoordinates);
                // position of the selected position of the mapping on the mapping substrate
                Pos2D MappingSubstratePos = new Pos2D(Length.FromMicrometer(XAxisSelection), Length.FromMicrometer(YAxisSelection), LastSavedCenterOfSubstrateCoordSystem.CoordinateSystem);

                // The snapshot of center and angle is taken before SetSubstrateOffsetAndAngle
                // runs, so a revert restores the state from before this transfer. The stored angle
                // is passed on unchanged, so only the offset moves.
                LastSavedRotationAngle = rotationAngleStageControl;

                // calculate position of the center of mapping substrate =  position of mapping point on mapping substrate - rotated position of pint file position
                Pos2D SubstrateCenter = new Pos2D(MappingSubstratePos.X - PrintFile_XY_rotated.X, MappingSubstratePos.Y - PrintFile_XY_rotated.Y, LastSavedCenterOfSubstrateCoordSystem.CoordinateSystem);

                // transfer to WorktableControl
                worktable.SetSubstrateOffsetAndAngle(new Vector2D(SubstrateCenter.X, SubstrateCenter.Y), rotationAngleStageControl, true);
                IsRevertButtonEnabled = true;
            }
            catch (Exception ex)
            {
                // On failure a message box is shown on the UI thread, ErrorMessage is set, and
                // IsMappingFileLoaded is cleared, so PerformOnLoad will not redraw the preview
                // until a map is loaded again.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Error in transferring selected point", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK");
                });
                ErrorMessage = "Error in transfering point";
                logger.Error(ex);
                IsMappingFileLoaded = false;
            }
        }
        #endregion

        #region implement IErrorProvider
        /// <summary>
        /// Returns true if an error occurred
        /// </summary>
        public bool HasError => !String.IsNullOrEmpty(ErrorMessage);

        private string errorMessage;

        /// <summary>
        /// If an error occurred, this string will contain a message about the error.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
            // The setter also raises HasError, because HasError is computed from this string;
            // assigning an empty string clears the error state.
            private set
            {
                errorMessage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasError)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
            }
        }
        #endregion implement IErrorProvider


        #region variables           
        /// <summary>
        /// Class-wide log4net logger. Inside the loop in Map, a local PrintLogger variable with the
        /// same name hides it, so the loop body cannot reach this field by that name.
        /// </summary>
        private readonly log4net.ILog logger;
        Worktable.Worktable worktable;
        DataManager.DataManager dataManager;
        private bool developmentModeActive;
        SettingsHandler settingsHandler;
        FunctionsUsedInPrinting3DAndListTool multiUsedFunctions;
        Devices.Bot Bot;
        SaveAndLoadJson SaveAndLoadParameters;
        /// <summary>
        /// Source of the collaborators taken in the constructor, and later of the tool pool, the
        /// display manager and the device manager.
        /// </summary>
        Environment environment;
        /// <summary>
        /// Handed to each job in Map, where the job's timeout action calls Cancel. The value comes
        /// from settings in PerformOnLoad and can be overridden, in minutes, through
        /// LoadParameters.
        /// </summary>
        Time timeoutDuration;
        Time tipBreathingTimeoutDuration;
        /// <summary>
        /// Map adds this distance to the current Z after every line job through BotChauffeur.
        /// </summary>
        Length SafetyRetractDistance;
        /// <summary>
        /// The last jobs that LoadMap built. Map itself works from OrientedPrintJobs, which holds
        /// the same job objects.
        /// </summary>
        PrintJob PrintJobHorizontal;
        PrintJob PrintJobVertical;
        /// <summary>
        /// Jobs of the loaded map in build order, with the horizontal job first when it exists.
        /// LoadMap and new substrate coordinates replace it with an empty list. GoToMap uses the
        /// first entry, and Map runs all entries in order.
        /// </summary>
        IList<JobAndOrientation> OrientedPrintJobs;
        /// <summary>
        /// Log file of the job that Map processed last. Its approachPos is stored with the result
        /// once all jobs have run.
        /// </summary>
        MappingLogFile mappingLogFile;
        PrintManager PrintManager;
        SubstrateNameClass substrateNameClass;
        ChamberInfoNew chamberInfo;
        StoringAndRestoringData storingAndRestoringData;

        /// <summary>
        /// Temporary CSV files that LoadMap writes so the jobs can read their points back.
        /// LoadMap's finally block deletes them and resets these paths to null.
        /// </summary>
        private string tempPathHorizontal = null;
        private string tempPathVertical = null;

        /// <summary>
        /// Divisor used in UpdateProgress. With this initial value of one minute,
        /// AverageVoxelTimeLast10Voxels becomes 60000 / 10 = 6000 ms, and the speed is the height
        /// divided by 60 seconds.
        /// </summary>
        protected Time LastTenVoxelsPrintDuration = Time.FromMinutes(1);

        private bool isRevertButtonEnabled;
        public bool IsRevertButtonEnabled
        {
            get
            {
                return isRevertButtonEnabled;
            }
            set
            {
                isRevertButtonEnabled = value;
                NotifyPropertyChanged(nameof(IsRevertButtonEnabled));
            }
        }

        private bool useTimestampInFileName = true;

        /// <summary>
        /// Not user output. Indicating if a date time string is added to the created files.
        /// </summary>
        public bool UseTimestampInFileName
        {
            get { return useTimestampInFileName; }
            set { useTimestampInFileName = value; }
        }

        #region Mapping Results
        private ObservableCollection<MapResult> mappingResult;
        /// <summary>
        /// Handler for StoringAndRestoringData.MappingResultsRefill. An empty list disables the
        /// combo box and adds nothing. Otherwise each item is appended on the UI thread, since a
        /// bound ObservableCollection must be changed on the dispatcher thread, and the
        /// collection-changed handler adds the matching name. Existing entries are kept, not
        /// replaced.
        /// </summary>
        public void MappingResultsReloaded(IList<MapResult> items)
        {
            if (items.Count == 0)
            {
                IsComboBoxEnabled = false;
                return;
            }
            IsComboBoxEnabled = true;
            foreach (var item in items)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MappingResults.Add(item); // Register to event handlers
                });
            }
        }
        public ObservableCollection<MapResult> MappingResults
        {
            get { return mappingResult; }
            set
            {
                mappingResult = value;
            }
        }
        private ObservableCollection<String> mappingResultsNames;
        /// <summary>
        /// Names shown in the combo box, one per MapResult in the same order, taken from
        /// NameOfMapFile. The parameterless NotifyPropertyChanged call gets the property name
        /// through CallerMemberName.
        /// </summary>
        public ObservableCollection<String> MappingResultsNames
        {
            get { return mappingResultsNames; }
            set
            {
                mappingResultsNames = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Turned off while a mapping or print run is in progress, through the
        /// IsMappingOrPrintingInProgress handler registered in the constructor.
        /// </summary>
        public bool AreMappingToolButtonsEnabled
        {
            get
            {
                return areMappingToolButtonsEnabled;
            }
            set
            {
                areMappingToolButtonsEnabled = value;
                NotifyPropertyChanged(nameof(AreMappingToolButtonsEnabled));
            }
        }
        private bool areMappingToolButtonsEnabled = true;
        private bool isSetButtonEnabled = true;
        public bool IsSetButtonEnabled
        {
            get
            {
                return isSetButtonEnabled;
            }
            set
            {
                isSetButtonEnabled = value;
                NotifyPropertyChanged(nameof(IsSetButtonEnabled));
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Only wires collaborators, commands and event handlers. The PrintManager and the
        /// parameter values arrive later from PerformOnLoad, so Map and Cancel rely on
        /// PerformOnLoad having run first.
        /// </summary>
        public MappingVM(Environment env)
        {
            logger = LogFactory.GetLogger(typeof(MappingVM));
            environment = env;
            worktable = env.Worktable;
            Bot = env.EnvironmentModel.Bot;
            multiUsedFunctions = env.MultiUsedFunctions;
            dataManager = env.EnvironmentModel.DataManager;
            // Goes through the setter; SelectionChangedX is null-checked there, so no handler has
            // to be attached yet.
            XAxisSelection = 0;
            // When the Development flavor is set, LoadMap builds PrintJob objects that also
            // receive the substrate map export directory, instead of TempPrintJob objects.
            developmentModeActive = env.EnvironmentModel.Flavor.HasFlag(SoftwareFlavor.Development);
            settingsHandler = env.Settings;

            LoadMapCmd = new Devices.DelegateCommand(_ => LoadMap());
            GoToMapCmd = new Devices.DelegateCommand(_ => GoToMap());
            LoadParametersCmd = new Devices.DelegateCommand(_ => LoadParameters());
            MapCmd = new Devices.DelegateCommand(_ => Map());
            AbortCmd = new DelegateCmd(_ => Cancel());
            TransferSelectedPositionCmd = new DelegateCmd(_ => TransferPoint());
            RevertCmd = new DelegateCmd(_ => RevertToOldMappingAndRotationCenter());

            // Placeholder of -5 µm until PerformOnLoad copies the configured map height.
            MapHeight = Length.FromMicrometer(-5);
            OrientedPrintJobs = new List<JobAndOrientation>();
            // Map passes this directory to every log file it creates. CreateDirectory returns
            // without error when the directory already exists.
            Directory.CreateDirectory(settingsHandler.SystemSettings.SubstrateMapsExportDirectory);

            // IsMappingOrPrintingInProgress is a shared delegate; adding this handler makes Map's
            // calls to it enable and disable this tool's buttons as well.
            multiUsedFunctions.IsMappingOrPrintingInProgress += MultiUsedFunctions_ArePrintingAndMappingEnabled;
            // Every new substrate offset and angle discards the loaded map; see
            // Worktable_SubstrateCoordinatesAreSet.
            worktable.SubstrateCoordinatesAreSet += Worktable_SubstrateCoordinatesAreSet;
            storingAndRestoringData = env.StoringAndRestoringData;
            // Mirrors the shared move command's availability into IsMovementCmdNotExecuting each
            // time that command announces a change.
            multiUsedFunctions.MoveToTravelHeightAndStartPosCmd.CanExecuteChanged += (s, e) =>
            {
                IsMovementCmdNotExecuting = multiUsedFunctions.MoveToTravelHeightAndStartPosCmd.CanExecute(new object());
            };

            substrateNameClass = environment.SubstrateNameClass;
            // Removing map results elsewhere clears both local lists, and the confirmation and
            // name events keep the flags and SubstrateName current. The current values are copied
            // here so they are already correct before the first event arrives.
            environment.SubstrateNameClass.MapResultsRemove += Mapping_RemoveMapResults;
            SubstrateNameClass.SubstrateConfirmationChange += SubstrateConfirmationChanged;
            SubstrateNameClass.SubstrateNameChanged += SubstrateNameChanged;
            IsSubstrateConfirmed = env.SubstrateNameClass.IsSubstrateConfirmed;
            SubstrateName = env.SubstrateNameClass.SubstrateName;

            chamberInfo = env.ChamberInfo;
            // Keeps IsChamberIDConfirmed in step with the chamber info, starting from the default
            // false until the first change is reported.
            chamberInfo.ChamberIDConfirmationChange += ChamberIDConfirmationChanged;
        }

        /// <summary>
        /// Called each time the tool is shown. The PrintManager and the default parameters are set
        /// up only once per instance, so parameters loaded with LoadParameters survive reopening
        /// the tool. EnsureBotIsPresent runs on every call, and any exception ends in a message box
        /// and ErrorMessage.
        /// </summary>
        public void PerformOnLoad()
        {
            try
            {
                // has to be done everytime the tool is loaded since the instance can be recreated any time
                if (PrintManager == null)
                {
                    PrintManager = new PrintManager(environment);
                    PrintManager.PropertyChanged += this.PrintManager_PropertyChanged;
                    // setting parameters
                    ApproachDetectionThreshold = settingsHandler.InstrumentSettings.MappingSettings.ApproachDetectionThreshold;
                    InitialApproachSpeed = settingsHandler.InstrumentSettings.MappingSettings.InitialApproachSpeed;
                    InitialRetractDistance = settingsHandler.InstrumentSettings.MappingSettings.InitialRetractHeight;
                    PrintRetractDistance = settingsHandler.InstrumentSettings.MappingSettings.PrintRetractDistance;
                    SafetyRetractDistance = settingsHandler.InstrumentSettings.MappingSettings.SafetyRetractDistance;
                    DetectionWindowStandard = settingsHandler.InstrumentSettings.MappingSettings.DetectionWindowStandard;
                    DetectionWindowStandardIdle = settingsHandler.InstrumentSettings.MappingSettings.DetectionWindowStandardIdle;
                    WaitTimeBeforeApproach = settingsHandler.InstrumentSettings.MappingSettings.WaitTimeBeforeApproach;
                    VoxelRetractHeight = settingsHandler.InstrumentSettings.MappingSettings.VoxelRetractHeight;
                    ThresholdStandard = settingsHandler.InstrumentSettings.MappingSettings.ThresholdStandard;
                    ThresholdStandardIdle = settingsHandler.InstrumentSettings.MappingSettings.ThresholdStandardIdle;
                    ThresholdSensitive = settingsHandler.InstrumentSettings.MappingSettings.ThresholdSensitive;
                    ThresholdSensitiveMax = settingsHandler.InstrumentSettings.MappingSettings.ThresholdSensitiveMax;
                    ThresholdSensitiveMin = settingsHandler.InstrumentSettings.MappingSettings.ThresholdSensitiveMin;
                    timeoutDuration = settingsHandler.InstrumentSettings.MappingSettings.TimeOutDuration;
                    tipBreathingTimeoutDuration = settingsHandler.InstrumentSettings.MappingSettings.TimeOutDuration;
                    TriggerEstimate = settingsHandler.InstrumentSettings.MappingSettings.TriggerEstimate;
                    MuteAfterStageMotion = settingsHandler.InstrumentSettings.MappingSettings.MuteAfterStageMotion;
                    MapHeight = settingsHandler.InstrumentSettings.MappingSettings.MapHeight;
                }
                environment.DeviceManager.EnsureBotIsPresent();

                // MappingResults is built once from the stored results and subscribed to.
                // Repeating this would create a new collection and add a second
                // MappingResultsRefill subscription, so every refill would be handled twice.
                if (firstLoad)
                {
                    MappingResults = new ObservableCollection<MapResult>(storingAndRestoringData.MappingResults);
                    MappingResults.CollectionChanged += MappingResults_CollectionChanged;
                    MappingResultsNames = new ObservableCollection<string>(MappingResults.Select(x => x.NameOfMapFile));
                    if (MappingResults.Count > 0)
                    {
                        IsComboBoxEnabled = true;
                    }
                    storingAndRestoringData.MappingResultsRefill += MappingResultsReloaded;
                    firstLoad = false;
                }

                if (IsMappingFileLoaded)
                {
                    // only draw if map was already successfully loaded
                    Draw();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error while executing ¨PerformOnLoad¨", ex);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Error while loading tool", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK");
                });
                ErrorMessage = "Error while loading tool";
            }
        }

        /// <summary>
        /// Only Add actions are mirrored into MappingResultsNames, and removals or resets are not,
        /// which is why clearing goes through Mapping_RemoveMapResults. That method clears both
        /// lists itself.
        /// </summary>
        private void MappingResults_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    MappingResultsNames.Add((item as MapResult).NameOfMapFile);
                }
            }
        }
        private bool isComboBoxEnabled;
        /// <summary>
        /// Enabled when stored results exist at first load or when a refill brings at least one
        /// item; an empty refill disables it.
        /// </summary>
        public bool IsComboBoxEnabled
        {
            get
            {
                return isComboBoxEnabled;
            }
            set
            {
                isComboBoxEnabled = value;
                NotifyPropertyChanged(nameof(IsComboBoxEnabled));
            }
        }

        private bool isSubstrateConfirmed;
        public bool IsSubstrateConfirmed
        {
            get
            {
                return isSubstrateConfirmed;
            }
            set
            {
                isSubstrateConfirmed = value;
                NotifyPropertyChanged(nameof(IsSubstrateConfirmed));
            }
        }

        private bool isChamberIDConfirmed;
        public bool IsChamberIDConfirmed
        {
            get
            {
                return isChamberIDConfirmed;
            }
            set
            {
                isChamberIDConfirmed = value;
                NotifyPropertyChanged(nameof(IsChamberIDConfirmed));
            }
        }
        private void SubstrateConfirmationChanged(bool change)
        {
            IsSubstrateConfirmed = change;
        }

        private void ChamberIDConfirmationChanged(bool change)
        {
            IsChamberIDConfirmed = change;
        }
        private void SubstrateNameChanged(string name)
        {
            SubstrateName = name;
        }
        #region PerformOnClose
        /// <summary>
        /// PerformOnClose
        /// </summary>
        public void PerformOnClose()
        {
            // Only removes the preview. The loaded map, its jobs and all subscriptions remain, so
            // PerformOnLoad can redraw the same map when the tool is opened again.
            try
            {
                RemovePreview();
            }
            catch (Exception ex)
            {
                logger.Error("Error while executing ¨PerformOnClose¨", ex);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Error while closing tool", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK");
                });
                ErrorMessage = "Error while closing tool";
            }
        }

        #endregion

        /// <summary>
        /// Both collections are null until the first PerformOnLoad, hence the null-conditional
        /// calls.
        /// </summary>
        private void Mapping_RemoveMapResults()
        {
            MappingResults?.Clear();
            MappingResultsNames?.Clear();
        }

        #region Command handling
        /// <summary>
        /// LoadMap, GoToMap, LoadParameters and Map use Devices.DelegateCommand, while abort,
        /// transfer and revert use DelegateCmd; every one of them ignores the command parameter.
        /// </summary>
        public ICommand LoadMapCmd { get; private set; }
        public ICommand GoToMapCmd { get; private set; }
        public ICommand LoadParametersCmd { get; private set; }
        public ICommand MapCmd { get; private set; }
        public ICommand TransferSelectedPositionCmd { get; private set; }
        public ICommand RevertCmd { get; private set; }
        /// <summary>
        /// Global canceling of the mapping in progress.
        /// </summary>
        public ICommand AbortCmd { get; }
        #endregion
        #region Additional Functions
        /// <summary>
        /// Z value in micrometres that LoadMap writes into every generated move instruction. A
        /// changed height therefore affects only maps loaded afterwards, not the jobs already
        /// built.
        /// </summary>
        public Length MapHeight { get; private set; }
        private bool firstLoad = true;

        /// <summary>
        /// Stores the new offset and angle that LoadMap's rotation, DrawGridPanel and TransferPoint
        /// use. It also throws away the loaded map and its preview, because their points were
        /// placed with the old values, so the file has to be loaded again.
        /// </summary>
        private void Worktable_SubstrateCoordinatesAreSet(Vector2D offset, Angle angle)
        {
            IsLoadingMapEnabled = true;
            RemovePreview(); 
            rotationAngleStageControl = angle;
            printStructures = new List<PrintStructure>();
            OrientedPrintJobs = new List<JobAndOrientation>();
            IsMappingFileLoaded = false;
            centerSubstrateCoordinateSystem = offset;
        }

        /// <summary>
        /// disables or enables the start mapping and go to map button
        /// </summary>
        /// <param name="isInProgress"></param>
        private void MultiUsedFunctions_ArePrintingAndMappingEnabled(bool isInProgress)
        {
            AreMappingToolButtonsEnabled = !isInProgress;
        }

        /// <summary>
        /// The null check runs on the calling thread and the removal on the UI thread.
        /// scaledContent is cleared inside the same dispatcher call, so a second call returns
        /// early.
        /// </summary>
        public void RemovePreview()
        {
            if (scaledContent is null) { return; }
            Application.Current.Dispatcher.Invoke(() =>
            {
                previewTool.RemoveContent(scaledContent);
                scaledContent = null;
            });
        }

        /// <summary>
        /// Rotates (x, y), given in micrometres, counterclockwise by angle about offset. It shifts
        /// offset to the origin, applies the standard rotation matrix and shifts back. Example: (1,
        /// 0) rotated about the origin by 90° gives (0, 1). The result is a tuple in micrometres;
        /// RotateCounterclockwise below runs the same math but returns a Vector2D.
        /// </summary>
        private Tuple<double, double> RotateCounterClockwise(double x, double y, Vector2D offset, Angle angle)
        {
            var radians = angle.ToRadians();
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);

            var xTemp = x - offset.X.ToMicrometer();
            var yTemp = y - offset.Y.ToMicrometer();

            var xPosRotated = xTemp * cos - yTemp * sin;
            var yPosRotated = xTemp * sin + yTemp * cos;

            xPosRotated = xPosRotated + offset.X.ToMicrometer();
            yPosRotated = yPosRotated + offset.Y.ToMicrometer();

            return new Tuple<double, double>(xPosRotated, yPosRotated);
        }

        /// <summary>
        /// Inverse of the counterclockwise rotation: the same steps with the sign of the sine terms
        /// flipped, so (1, 0) rotated about the origin by 90° gives (0, -1).
        /// </summary>
        private Vector2D RotateClockwise(double x, double y, Vector2D offset, Angle angle)
        {
            var radians = angle.ToRadians();
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);

            var xTemp = x - offset.X.ToMicrometer();
            var yTemp = y - offset.Y.ToMicrometer();

            var xPosRotated = xTemp * cos + yTemp * sin;
            var yPosRotated = -xTemp * sin + yTemp * cos;

            xPosRotated = xPosRotated + offset.X.ToMicrometer();
            yPosRotated = yPosRotated + offset.Y.ToMicrometer();

            return new Vector2D(Length.FromMicrometer(xPosRotated), Length.FromMicrometer(yPosRotated));
        }

        /// <summary>
        /// Vector2D form used by TransferPoint. That caller passes Vector2D.Zero, so the rotation
        /// there is about the origin.
        /// </summary>
        private Vector2D RotateCounterclockwise(double x, double y, Vector2D offset, Angle angle)
        {
            var radians = angle.ToRadians();
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);

            var xTemp = x - offset.X.ToMicrometer();
            var yTemp = y - offset.Y.ToMicrometer();

            var xPosRotated = xTemp * cos - yTemp * sin;
            var yPosRotated = xTemp * sin + yTemp * cos;

            xPosRotated = xPosRotated + offset.X.ToMicrometer();
            yPosRotated = yPosRotated + offset.Y.ToMicrometer();
            return new Vector2D(Length.FromMicrometer(xPosRotated), Length.FromMicrometer(yPosRotated));
        }

        /// <summary>
        /// Values read from one mapping file, with coordinates and lengths later taken as
        /// micrometres. A line that is missing from the file leaves its length and point count at
        /// zero, and LoadMap then generates no points for that orientation.
        /// </summary>
        private sealed class MappingFileContent
        {
            public float TargetPointX { get; set; }
            public float TargetPointY { get; set; }
            public float VerticalLength { get; set; }
            public int VerticalPointCount { get; set; }
            public float HorizontalLength { get; set; }
            public int HorizontalPointCount { get; set; }
        }

        /// <summary>
        /// Takes the first TargetPoint, VerticalLine and HorizontalLine found anywhere under the
        /// root, the root included, and ignores any further elements with the same name. The
        /// version is checked before any value is read, and a file must contain a target point and
        /// at least one line. XDocument.Load throws on malformed XML, and that exception reaches
        /// LoadMap's catch.
        /// </summary>
        private static MappingFileContent ReadMappingFile(string path)
        {
            var root = System.Xml.Linq.XDocument.Load(path).Root ??
                       throw new Exception($"The mapping file '{Path.GetFileName(path)}' is empty.");

            RequireSupportedVersion(root, path);

            var content = new MappingFileContent();

            var targetPoint = root.DescendantsAndSelf("TargetPoint").FirstOrDefault() ??
                              throw new Exception($"The mapping file '{Path.GetFileName(path)}' contains no <TargetPoint> element, so there is nothing to map.");
            content.TargetPointX = ReadFloatAttribute(targetPoint, "X", path);
            content.TargetPointY = ReadFloatAttribute(targetPoint, "Y", path);

            var verticalLine = root.DescendantsAndSelf("VerticalLine").FirstOrDefault();
            if (verticalLine != null)
            {
                content.VerticalLength = ReadFloatAttribute(verticalLine, "Length", path);
                content.VerticalPointCount = ReadPointCount(verticalLine, path);
            }

            var horizontalLine = root.DescendantsAndSelf("HorizontalLine").FirstOrDefault();
            if (horizontalLine != null)
            {
                content.HorizontalLength = ReadFloatAttribute(horizontalLine, "Length", path);
                content.HorizontalPointCount = ReadPointCount(horizontalLine, path);
            }

            if (verticalLine == null && horizontalLine == null)
            {
                throw new Exception($"The mapping file '{Path.GetFileName(path)}' contains neither a <VerticalLine> nor a <HorizontalLine> element, so no mapping points can be built.");
            }

            return content;
        }

        /// <summary>
        /// Ensures the file declares the supported schema version.
        ///
        /// Version 3 is the first version that expresses lengths in micrometres. A version 2 file
        /// declares its lengths in millimetres, so reading it with the current parser would place
        /// every mapping point a thousand times closer together and print a grid of the wrong scale.
        /// Reading such a file silently would be far worse than refusing it, hence the version gate.
        /// </summary>
        private static void RequireSupportedVersion(System.Xml.Linq.XElement root, string path)
        {
            // Accepts the version as an attribute or, if there is none, as a child element, so
            // both <Header Version="3"/> and <Header><Version>3</Version></Header> pass, and
            // surrounding spaces are trimmed. A missing Header ends in the empty-version error.
            var header = root.DescendantsAndSelf("Header").FirstOrDefault();
            var version = header?.Attribute("Version")?.Value ?? header?.Element("Version")?.Value;

            if (string.IsNullOrWhiteSpace(version))
            {
                throw new Exception($"The mapping file '{Path.GetFileName(path)}' has no Header/Version. Only version {SupportedMappingFileVersion} files are supported; older files state their lengths in millimetres and would be read a thousand times too small.");
            }
            if (!int.TryParse(version.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fileVersion))
            {
                throw new Exception($"The mapping file '{Path.GetFileName(path)}' states version '{version.Trim()}', which is not a number. Only version {SupportedMappingFileVersion} is supported.");
            }
            if (fileVersion != SupportedMappingFileVersion)
            {
                throw new Exception($"The mapping file '{Path.GetFileName(path)}' is version {fileVersion}. Only version {SupportedMappingFileVersion} is supported - version 2 files state their lengths in millimetres and would be read a thousand times too small.");
            }
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "12.5" and "1e3" are
        /// accepted, while a comma decimal such as "12,5" is rejected whatever the system locale
        /// is.
        /// </summary>
        private static float ReadFloatAttribute(System.Xml.Linq.XElement element, string attributeName, string path)
        {
            var attribute = element.Attribute(attributeName) ??
                            throw new Exception($"<{element.Name.LocalName}> in '{Path.GetFileName(path)}' has no {attributeName} attribute.");

            if (!float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                throw new Exception($"<{element.Name.LocalName}> in '{Path.GetFileName(path)}' has {attributeName}='{attribute.Value}', which is not a number.");
            }
            return value;
        }

        /// <summary>
        /// Requires a whole number of at least 2, because LoadMap divides the line length by the
        /// count minus one; with a count of 1 the step would be the length divided by zero.
        /// </summary>
        private static int ReadPointCount(System.Xml.Linq.XElement element, string path)
        {
            var attribute = element.Attribute("NumberOfPoints") ??
                            throw new Exception($"<{element.Name.LocalName}> in '{Path.GetFileName(path)}' has no NumberOfPoints attribute.");

            if (!int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                throw new Exception($"<{element.Name.LocalName}> in '{Path.GetFileName(path)}' has NumberOfPoints='{attribute.Value}', which is not a whole number.");
            }
            if (value < 2)
            {
                throw new Exception($"<{element.Name.LocalName}> in '{Path.GetFileName(path)}' has NumberOfPoints={value}. At least 2 points are required to map a line.");
            }
            return value;
        }

        /// <summary>
        /// Any previous map and preview are discarded before the dialog opens, so cancelling the
        /// dialog also leaves no map loaded. After a file is chosen, each line becomes a list of
        /// points centred on zero at MapHeight. The target point is converted to stage coordinates,
        /// rotated about the substrate center and used as the start position of both jobs. Each job
        /// is written to a temporary CSV file and read back as a job object.
        /// </summary>
        private void LoadMap()
        {
            try
            {
                ErrorMessage = "";
                System.Windows.Forms.OpenFileDialog fileOpenDialog = new System.Windows.Forms.OpenFileDialog
                {
                    DefaultExt = "",
                    Filter = "3D Info (*.xml;)|*.xml;|"
                           + "(*.xml)|*.xml|"
                           + "All files (*.*)|*.*",
                    Multiselect = false,
                    CheckFileExists = true
                };


                RemovePreview();
                // The bounds start inverted so that the first point DrawGridPanel sees replaces
                // them. Draw and DrawGridPanel share these bounds, and only this method resets
                // them.
                MinX = Length.MAX_VALUE;
                MinY = Length.MAX_VALUE;
                MaxX = Length.MIN_VALUE;
                MaxY = Length.MIN_VALUE;

                List<MoveInstruction> Hmoves = new List<MoveInstruction>();
                List<MoveInstruction> Vmoves = new List<MoveInstruction>();
                float XTargetPosition = float.MaxValue, YTargetPosition = float.MaxValue;

                OrientedPrintJobs = new List<JobAndOrientation>();
                IsMappingFileLoaded = false;
                if (fileOpenDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var mapParameters = ReadMappingFile(fileOpenDialog.FileName);

                    float TargetPositionX = mapParameters.TargetPointX;
                    float TargetPositionY = mapParameters.TargetPointY;
                    float VerticalLength = mapParameters.VerticalLength;
                    int VerticalPoints = mapParameters.VerticalPointCount;
                    float HorizontalLength = mapParameters.HorizontalLength;
                    int HorizontalPoints = mapParameters.HorizontalPointCount;

                    XTargetPosition = TargetPositionX;
                    YTargetPosition = TargetPositionY;
                    // With n points the step is length / (n - 1), and i runs from 0 to n - 1,
                    // giving n points from -length / 2 to +length / 2. Example: Length 100 and
                    // NumberOfPoints 5 give a step of 25 and Y values -50, -25, 0, 25, 50. A count
                    // of zero from a missing line skips the block.
                    if (VerticalPoints >= 2)
                    {
                        VerticalPoints -= 1;
                        float stepSize = VerticalLength / VerticalPoints;
                        for (int i = 0; i <= VerticalPoints; i++)
                        {
                            Vmoves.Add(new MoveInstruction(0, -(VerticalLength / 2) + stepSize * i, MapHeight.ToMicrometer(), 0, VoxelDetection.VoxelWasNotDetectedYet, 0, false));
                        }
                    }

                    // Same spacing along X for the horizontal line. Its points have Y equal to
                    // zero, and the vertical line's points have X equal to zero.
                    if (HorizontalPoints >= 2)
                    {
                        HorizontalPoints -= 1;
                        float stepSize = HorizontalLength / HorizontalPoints;
                        for (int i = 0; i <= HorizontalPoints; i++)
                        {
                            Hmoves.Add(new MoveInstruction(-(HorizontalLength / 2) + stepSize * i, 0, MapHeight.ToMicrometer(), 0, VoxelDetection.VoxelWasNotDetectedYet, 0, false));
                        }
                    }

                    var PSFileWriter = new PrintStructureFileWriter(worktable.StageCoordinates);
                    // Calculate Target Start point on mapping substrate

                    var startPos2DAsSeenOnSubstrate = new Pos2D(Length.FromMicrometer((double)XTargetPosition), Length.FromMicrometer((double)YTargetPosition), worktable.SubstrateCoordinates);
                    // The target point is given in substrate coordinates and converted to stage
                    // coordinates. That stage position becomes the initial selection, so
                    // XAxisSelection and YAxisSelection start at the target point.
                    var startPos2DAsSeenOnStage = startPos2DAsSeenOnSubstrate.To(worktable.StageCoordinates);

                    XAxisSelection = startPos2DAsSeenOnStage.X.ToMicrometer();
                    YAxisSelection = startPos2DAsSeenOnStage.Y.ToMicrometer();

                    // rotating around center of substrate				
                    Tuple<double, double> transformedXY = RotateCounterClockwise(startPos2DAsSeenOnStage.X.ToMicrometer(), startPos2DAsSeenOnStage.Y.ToMicrometer(), centerSubstrateCoordinateSystem, rotationAngleStageControl);

                    // The stage position is then rotated about the stored substrate center by the
                    // stored stage angle, and both jobs share this rotated start point.
                    var transformedStartPos2D = new Pos2D(Length.FromMicrometer(transformedXY.Item1), Length.FromMicrometer(transformedXY.Item2), worktable.StageCoordinates);
                    if (Hmoves.Count > 0)
                    {
                        PrintStructure printStructureH = new PrintStructure(transformedStartPos2D, Hmoves,
                                    new Dictionary<string, string>());
                        // Fixed file names in the temporary directory, so each load overwrites the
                        // files of the previous one before the finally block deletes them.
                        tempPathHorizontal = Path.Combine(dataManager.GetTmpDir().ToString(), "H_mapfile.csv");
                        PSFileWriter.Write(printStructureH, tempPathHorizontal, ProcessTypeEnum.MappingProcess);

                        // The flavor decides the job type: in Development mode the job also
                        // receives the substrate map export directory.
                        if (developmentModeActive)
                        {
                            PrintJobHorizontal = new PrintJob(tempPathHorizontal, settingsHandler.SystemSettings.SubstrateMapsExportDirectory, new PrintStructureFileReader(worktable), ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
                        }
                        else
                        {
                            PrintJobHorizontal = new TempPrintJob(tempPathHorizontal, new PrintStructureFileReader(worktable), ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
                        }
                        // The job receives the stage angle and the rotated start point before the
                        // sample-area check reads its move instructions.
                        PrintJobHorizontal.UpdateTransformation(Vector2D.Zero, rotationAngleStageControl, transformedStartPos2D);

                        // Every point, taken as the job's start position plus the instruction's X
                        // and Y in micrometres, must lie inside the worktable's sample area. A
                        // single point outside aborts the whole load through the catch below.
                        if (!PrintJobHorizontal.GetMoveInstructions().All(p =>
                        worktable.IsStagePosInSampleArea(new Pos2D(PrintJobHorizontal.PrintStructure.StartPos2D.X + Length.FromMicrometer(p.X),
                        PrintJobHorizontal.PrintStructure.StartPos2D.Y + Length.FromMicrometer(p.Y), worktable.StageCoordinates))))
                        {
                            throw new Exception("The loaded mapping points are not in the sample area");
                        }

                        // save parameters for transfer purposes
                        JobAndOrientation hLine = new JobAndOrientation();
                        hLine.Orientation = Orientation.Horizontal;
                        hLine.Job = PrintJobHorizontal;
                        // The horizontal job is added first. When both lines exist, GoToMap
                        // therefore moves to the horizontal job's start, and Map processes the
                        // horizontal line before the vertical one.
                        OrientedPrintJobs.Add(hLine);
                    }


                    if (Vmoves.Count > 0)
                    {
                        PrintStructure printStructureV = new PrintStructure(transformedStartPos2D, Vmoves,
                                    new Dictionary<string, string>());

                        tempPathVertical = Path.Combine(dataManager.GetTmpDir().ToString(), "V_mapfile.csv");
                        PSFileWriter.Write(printStructureV, tempPathVertical, ProcessTypeEnum.MappingProcess);

                        if (developmentModeActive)
                        {
                            PrintJobVertical = new PrintJob(tempPathVertical, settingsHandler.SystemSettings.SubstrateMapsExportDirectory, new PrintStructureFileReader(worktable), ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
                        }
                        else
                        {
                            PrintJobVertical = new TempPrintJob(tempPathVertical, new PrintStructureFileReader(worktable), ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
                        }

                        PrintJobVertical.UpdateTransformation(Vector2D.Zero, rotationAngleStageControl, transformedStartPos2D);

                        if (!PrintJobVertical.GetMoveInstructions().All(p =>
                        worktable.IsStagePosInSampleArea(new Pos2D(PrintJobVertical.PrintStructure.StartPos2D.X + Length.FromMicrometer(p.X),
                        PrintJobVertical.PrintStructure.StartPos2D.Y + Length.FromMicrometer(p.Y), worktable.StageCoordinates))))
                        {
                            throw new Exception("The loaded mapping points are not in the sample area");
                        }
                        // save parameters for transfer purposes
                        JobAndOrientation vLine = new JobAndOrientation();
                        vLine.Orientation = Orientation.Vertical;
                        vLine.Job = PrintJobVertical;
                        OrientedPrintJobs.Add(vLine);
                    }
                    Draw();
                    // The target point as read from the file, in micrometres. TransferPoint
                    // rotates it, and Map stores it with each mapping result.
                    TargetPositionOfPrintFile = new Vector2D(Length.FromMicrometer((double)XTargetPosition), Length.FromMicrometer((double)YTargetPosition));
                    IsMappingFileLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Error loading map", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK");
                });
                ErrorMessage = "Error loading map";
                logger.Error(ex);
                IsMappingFileLoaded = false;
            }
            finally
            {
                // Runs after success and after failure. A path field is null when its file was
                // never written, for example after a cancelled dialog, so only files that were
                // actually written get deleted.
                if (tempPathHorizontal != null)
                {
                    File.Delete(tempPathHorizontal);
                    tempPathHorizontal = null;
                }

                if (tempPathVertical != null)
                {
                    File.Delete(tempPathVertical);
                    tempPathVertical = null;
                }
            }
        }
        /// <summary>
        /// The structures, the preview control and the MinX to MaxY bounds are shared between Draw
        /// and DrawGridPanel, so a display change can redraw the same points through
        /// OnGridRelevantParameterChanged.
        /// </summary>
        IList<PrintStructure> printStructures;
        ContentScaler gridPreviewControl;
        ScaledContent scaledContent;
        ScaledPreviewTool previewTool;
        Length MinX;
        Length MinY;
        Length MaxX;
        Length MaxY;
        /// <summary>
        /// Does nothing when there are no jobs. Otherwise DrawGridPanel fills a ContentScaler with
        /// fixed scaling and widens the bounds, and the content is placed in the ScaledPreviewTool
        /// at the position the first structure computes from MinX and MinY with a zero angle.
        /// </summary>
        private void Draw()
        {
            printStructures = new List<PrintStructure>();
            if (OrientedPrintJobs.Count > 0)
            {
                foreach (JobAndOrientation job in OrientedPrintJobs)
                {
                    printStructures.Add(job.Job.PrintStructure);
                }

                previewTool = environment.ToolPool.GetTool<ScaledPreviewTool>();

                gridPreviewControl = new ContentScaler() { Scaling = new ContentScalerVM(environment.EnvironmentModel.DisplayManager, fixScaling: true) };
                DrawGridPanel(gridPreviewControl, printStructures, environment.EnvironmentModel.DisplayManager);

                var printStructure = printStructures.First();

                var startPos = printStructure.GetStartPos(new Vector2D(MinX, MinY), printStructure.StartPos2D, Angle.FromDegrees(0.0));

                scaledContent = previewTool.AddContent(gridPreviewControl, startPos, new Vector2D(Length.FromMicrometer(0), gridPreviewControl.DesiredHeight));
                // Any DisplayManager property change now redraws the dots, because their pixel
                // positions depend on its distance-to-pixel conversion.
                environment.EnvironmentModel.DisplayManager.PropertyChanged += this.OnGridRelevantParameterChanged;

                previewTool.Show();

            }
        }
        /// <summary>
        /// Marshalled to the UI thread because the panel and its dots are WPF elements.
        /// </summary>
        private void OnGridRelevantParameterChanged(object sender, PropertyChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                DrawGridPanel(gridPreviewControl, printStructures, environment.EnvironmentModel.DisplayManager);
            });
        }
        /// <summary>
        /// Widens the shared bounds over all rotated move instructions, then draws one dot per
        /// instruction on a Canvas, placed relative to MinX and MinY and converted to pixels by the
        /// display manager. Canvas.SetBottom makes Y grow upward, and subtracting the radius
        /// centres each dot. Example: an instruction 10 µm right of MinX gets Left = px(10 µm) -
        /// radius. The desired size is the spread of the points, but never less than the dot radius
        /// read as micrometres.
        /// </summary>
        private void DrawGridPanel(ContentScaler scaler, IList<PrintStructure> printStructures, DisplayManager displayManager)
        {
            if (printStructures.Count == 0) { return; }
            // layout constants
            double radius = (double)PreviewDot.RadiusProperty.DefaultMetadata.DefaultValue;
            Length labelHeight = Length.FromMicrometer(radius);
            Length labelWidth = Length.FromMicrometer(radius);

            // extract dot coordinates
            foreach (var ps in printStructures)
            {
                var moveInstructions = ps.GetMoveInstructions(rotationAngleStageControl);
                if (moveInstructions.Count > 0)
                {
                    var rightX = Length.FromMicrometer(moveInstructions.Max(m => m.X));
                    var topY = Length.FromMicrometer(moveInstructions.Max(m => m.Y));
                    var leftX = Length.FromMicrometer(moveInstructions.Min(m => m.X));
                    var bottomY = Length.FromMicrometer(moveInstructions.Min(m => m.Y));
                    if (leftX < MinX) MinX = leftX;
                    if (bottomY < MinY) MinY = bottomY;
                    if (rightX > MaxX) MaxX = rightX;
                    if (topY > MaxY) MaxY = topY;

                }
            }

            if (labelHeight < MaxY - MinY) labelHeight = MaxY - MinY;
            if (labelWidth < MaxX - MinX) labelWidth = MaxX - MinX;

            Brush dotColor = (Brush)Application.Current.Resources["ExaSelectedItem"];
            Canvas panel = new();
            // Hit testing is off, so the preview does not take mouse input away from the elements
            // beneath it.
            panel.IsHitTestVisible = false;

            foreach (var ps in printStructures)
            {
                // add dots
                PreviewDot dot = new() { Fill = dotColor, Center = new Point(radius, radius) };
                foreach (var mi in ps.GetMoveInstructions(rotationAngleStageControl))
                {
                    dot = new() { Fill = dotColor, Center = new Point(radius, radius) };
                    Canvas.SetLeft(dot, displayManager.DistanceToPxWidth(Length.FromMicrometer(mi.X) - MinX) - radius);
                    Canvas.SetBottom(dot, displayManager.DistanceToPxHeight(Length.FromMicrometer(mi.Y) - MinY) - radius);
                    panel.Children.Add(dot);
                }
            }

            // set up the scaler
            scaler.Content = panel;
            scaler.DesiredWidth = labelWidth;
            scaler.DesiredHeight = labelHeight;
        }

        /// <summary>
        /// moves to travel height and to the start position of the loaded map
        /// </summary>
        private void GoToMap()
        {
            try
            {
                ErrorMessage = "";
                // The first job goes to the shared command as its parameter. An empty job list
                // sets an error message instead of moving anything.
                if (OrientedPrintJobs.Count > 0)
                {
                    multiUsedFunctions.MoveToTravelHeightAndStartPosCmd.Execute(OrientedPrintJobs[0].Job);
                }
                else
                {
                    ErrorMessage = "Map is not loaded";
                }
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Error when moving to map start position", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK");
                });
                ErrorMessage = "Error when moving to map start position";
                logger.Error("Error when moving to map start position", ex);
            }
        }

        /// <summary>
        /// The JSON helper is created on first use. An OK result deserializes and applies the file,
        /// Cancel leaves every parameter unchanged without a message, and any other result counts
        /// as an error. A value that SetParameters rejects stops the assignments at that point, so
        /// parameters checked before it keep their new values.
        /// </summary>
        protected void LoadParameters()
        {

            try
            {
                ErrorMessage = "";
                if (SaveAndLoadParameters == null)
                {
                    SaveAndLoadParameters = new SaveAndLoadJson(settingsHandler.InstrumentSettings.LocationsInFileSystemSettings);
                }
                string values = "";
                var dialogResult = SaveAndLoadParameters.LoadJsonFromFile(ref values);

                if (dialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    MappingParametersModel parametersModel = JsonConvert.DeserializeObject<MappingParametersModel>(values);
                    SetParameters(parametersModel);
                }
                else if (dialogResult == System.Windows.Forms.DialogResult.Cancel)
                {
                    return;
                }
                else
                {
                    throw new Exception("Failed to load the printing parameters");
                }
            }
            catch (Exception e)
            {
                ErrorMessage = "Error when loading printing parameters";
                logger.Error("Error when loading printing parameters", e);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Error when loading printing parameters", e.StackTrace, e.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "");
                });
            }
        }

        /// <summary>
        /// Checks each parameter present in the model against its supported range and assigns it.
        /// A value outside the supported range raises an error instead of being kept or clamped.
        /// </summary>
        private void SetParameters(MappingParametersModel model)
        {
            // The file's units are micrometres for lengths and for the distance behind the
            // approach speed, seconds for the wait time and minutes for the timeout. A parameter
            // missing from the file keeps its current value.
            if (model == null) throw new Exception("The parameter file could not be read.");

            if (model.ApproachDetectionThreshold.HasValue)
            {
                var value = new Deflection((double)model.ApproachDetectionThreshold, noUnit: false);
                RequireInRange(MappingSettingsV1.DeflectionRange.IsWithinRange(value), nameof(ApproachDetectionThreshold), value, MappingSettingsV1.DeflectionRange);
                ApproachDetectionThreshold = value;
            }
            if (model.InitialApproachSpeed.HasValue)
            {
                var value = Velocity.FromDistance(Length.FromMicrometer((double)model.InitialApproachSpeed));
                RequireInRange(MappingSettingsV1.ApproachSpeedRange.IsWithinRange(value), nameof(InitialApproachSpeed), value, MappingSettingsV1.ApproachSpeedRange);
                InitialApproachSpeed = value;
            }
            if (model.InitialRetractDistance.HasValue)
            {
                var value = Length.FromMicrometer((double)model.InitialRetractDistance);
                RequireInRange(MappingSettingsV1.InitialRetractHeightRange.IsWithinRange(value), nameof(InitialRetractDistance), value, MappingSettingsV1.InitialRetractHeightRange);
                InitialRetractDistance = value;
            }
            if (model.PrintRetractDistance.HasValue)
            {
                var value = Length.FromMicrometer((double)model.PrintRetractDistance);
                RequireInRange(MappingSettingsV1.PrintRetractDistanceRange.IsWithinRange(value), nameof(PrintRetractDistance), value, MappingSettingsV1.PrintRetractDistanceRange);
                PrintRetractDistance = value;
            }
            if (model.SafetyRetractDistance.HasValue)
            {
                var value = Length.FromMicrometer((double)model.SafetyRetractDistance);
                RequireInRange(MappingSettingsV1.SafetyRetractDistanceRange.IsWithinRange(value), nameof(SafetyRetractDistance), value, MappingSettingsV1.SafetyRetractDistanceRange);
                SafetyRetractDistance = value;
            }
            if (model.DetectionWindowStandardSize.HasValue)
            {
                byte value = model.DetectionWindowStandardSize.Value;
                RequireInRange(MappingSettingsV1.DetectionWindowRange.IsWithinRange(value), nameof(DetectionWindowStandard), value, MappingSettingsV1.DetectionWindowRange);
                DetectionWindowStandard = value;
            }
            if (model.DetectionWindowStandardIdleSize.HasValue)
            {
                byte value = model.DetectionWindowStandardIdleSize.Value;
                RequireInRange(MappingSettingsV1.DetectionWindowRange.IsWithinRange(value), nameof(DetectionWindowStandardIdle), value, MappingSettingsV1.DetectionWindowRange);
                DetectionWindowStandardIdle = value;
            }
            if (model.WaitTimeBeforeApproach.HasValue)
            {
                var value = Time.FromSeconds((double)model.WaitTimeBeforeApproach);
                RequireInRange(MappingSettingsV1.WaitTimeRange.IsWithinRange(value), nameof(WaitTimeBeforeApproach), value, MappingSettingsV1.WaitTimeRange);
                WaitTimeBeforeApproach = value;
            }
            if (model.VoxelRetractHeight.HasValue)
            {
                var value = Length.FromMicrometer((double)model.VoxelRetractHeight);
                RequireInRange(MappingSettingsV1.VoxelRetractHeightRange.IsWithinRange(value), nameof(VoxelRetractHeight), value, MappingSettingsV1.VoxelRetractHeightRange);
                VoxelRetractHeight = value;
            }
            if (model.DetectionThresholdStandard.HasValue)
            {
                var value = new Deflection((double)model.DetectionThresholdStandard, noUnit: false);
                RequireInRange(MappingSettingsV1.DeflectionRange.IsWithinRange(value), nameof(ThresholdStandard), value, MappingSettingsV1.DeflectionRange);
                ThresholdStandard = value;
            }
            if (model.DetectionThresholdStandardIdle.HasValue)
            {
                var value = new Deflection((double)model.DetectionThresholdStandardIdle, noUnit: false);
                RequireInRange(MappingSettingsV1.DeflectionRange.IsWithinRange(value), nameof(ThresholdStandardIdle), value, MappingSettingsV1.DeflectionRange);
                ThresholdStandardIdle = value;
            }
            if (model.DetectionThresholdSensitive.HasValue)
            {
                var value = new Deflection((double)model.DetectionThresholdSensitive, noUnit: false);
                RequireInRange(MappingSettingsV1.DeflectionRange.IsWithinRange(value), nameof(ThresholdSensitive), value, MappingSettingsV1.DeflectionRange);
                ThresholdSensitive = value;
            }
            if (model.DetectionThresholdSensitiveMax.HasValue)
            {
                var value = new Deflection((double)model.DetectionThresholdSensitiveMax, noUnit: false);
                RequireInRange(MappingSettingsV1.DeflectionRange.IsWithinRange(value), nameof(ThresholdSensitiveMax), value, MappingSettingsV1.DeflectionRange);
                ThresholdSensitiveMax = value;
            }
            if (model.DetectionThresholdSensitiveMin.HasValue)
            {
                var value = new Deflection((double)model.DetectionThresholdSensitiveMin, noUnit: false);
                RequireInRange(MappingSettingsV1.DeflectionRange.IsWithinRange(value), nameof(ThresholdSensitiveMin), value, MappingSettingsV1.DeflectionRange);
                ThresholdSensitiveMin = value;
            }
            if (model.TimeoutDuration.HasValue)
            {
                var value = Time.FromMinutes((double)model.TimeoutDuration);
                RequireInRange(MappingSettingsV1.TimeOutRange.IsWithinRange(value), nameof(model.TimeoutDuration), value, MappingSettingsV1.TimeOutRange);
                // Only the private timeoutDuration changes here; tipBreathingTimeoutDuration is
                // not touched by the file.
                timeoutDuration = value;
            }
            if (model.TriggerEstimate.HasValue)
            {
                ushort value = model.TriggerEstimate.Value;
                RequireInRange(MappingSettingsV1.TriggerEstimateRange.IsWithinRange(value), nameof(TriggerEstimate), value, MappingSettingsV1.TriggerEstimateRange);
                TriggerEstimate = value;
            }
            if (model.MuteAfterStageMotion.HasValue)
            {
                byte value = model.MuteAfterStageMotion.Value;
                RequireInRange(MappingSettingsV1.MuteAfterStageMotionRange.IsWithinRange(value), nameof(MuteAfterStageMotion), value, MappingSettingsV1.MuteAfterStageMotionRange);
                MuteAfterStageMotion = value;
            }
            if (model.MapHeight.HasValue)
            {
                var value = Length.FromMicrometer((double)model.MapHeight);
                RequireInRange(MappingSettingsV1.MapHeightRange.IsWithinRange(value), nameof(MapHeight), value, MappingSettingsV1.MapHeightRange);
                MapHeight = value;
            }
        }

        /// <summary>
        /// The caller evaluates the range check itself. The value and the range reach the message
        /// through their ToString output.
        /// </summary>
        private static void RequireInRange(bool isWithinRange, string parameterName, object value, object range)
        {
            if (!isWithinRange)
            {
                throw new Exception($"The value of {parameterName} of {value} is outside valid range of {range}.");
            }
        }
        /// <summary>
        /// Pairs a job with its line orientation. Map uses the orientation to choose the file name
        /// suffix, the status heading and the plot that receives the results.
        /// </summary>
        private struct JobAndOrientation
        {
            public PrintJob Job;
            public Orientation Orientation;
        }
        /// <summary>
        /// Every orientation other than Horizontal yields "_V".
        /// </summary>
        private static string GetOrientationSuffix(Orientation orientation)
        {
            if (orientation == Orientation.Horizontal) return "_H";
            return "_V";

        }

        /// <summary>
        /// Returns at once, because the work runs on a Task.Run thread; UI collection changes and
        /// message boxes therefore go through the dispatcher. Jobs run one after another and each
        /// is waited on, and after all of them one MapResult is stored and selected. The finally
        /// block restores substrate editing, the dropdowns, the buffer mode, the progress display
        /// and the in-progress flag whatever the outcome.
        /// </summary>
        private void Map()
        {
            // The plots are cleared on the calling thread before the background work starts.
            ClearPlotX?.Invoke();
            ClearPlotY?.Invoke();
            // These lists stay empty for an orientation that has no job or whose job recorded no
            // results.
            IList<MoveInstruction> mappingResultsHorizontal = new List<MoveInstruction>();
            IList<MoveInstruction> mappingResultsVertical = new List<MoveInstruction>();
            Task.Run(() =>
            {
                try
                {
                    // Substrate editing and the dropdowns are locked before the first job and
                    // unlocked only in the finally block.
                    substrateNameClass.SubstrateEditingEnabled = false;

                    environment.EnableDisableDropdowns(false);




                    // This call also disables this tool's buttons through the handler registered
                    // in the constructor.
                    multiUsedFunctions.IsMappingOrPrintingInProgress(true);
                    ErrorMessage = "";
                    // One timestamp for all log files of this run, so the horizontal and vertical
                    // logs carry the same time.
                    DateTime time = DateTime.Now;


                    foreach (JobAndOrientation item in OrientedPrintJobs)
                    {
                        string settingsPath = settingsHandler.SystemSettings.SubstrateMapsExportDirectory;
                        string tempPath = dataManager.GetTmpDir().FullName;
                        // The detector is sized from the bot's scripting sampling frequency and
                        // the number of points in this job.
                        VoxelDetector voxelDetector = new VoxelDetector(Bot.ScriptingSamplingFrequency, item.Job.GetMoveInstructions().Count);

                        VisibilityOfProgress = Visibility.Visible;
                        // The names combine the substrate name and the orientation suffix; for a
                        // substrate named S1, the horizontal line uses the base names S1_H_mapfile
                        // and S1_H_mapdata.csv.
                        string VorHName = SubstrateName + GetOrientationSuffix(item.Orientation);
                        string fileName = VorHName + "_mapfile";
                        mappingLogFile = new MappingLogFile(settingsPath, tempPath, MappingLogFile.GenerateFileName(time, VorHName + "_mapdata.csv"), item.Job.GetMoveInstructions(), item.Job.GetStartPos(), item.Job.PrintStructure.HashtagParameters);
                        var logFiles = new List<PrintLogFile>()
                    {
                        mappingLogFile
                    };

                        logFiles.AddRange(new List<PrintLogFile>()
                    {
                        new PropertiesLogFile(settingsPath,tempPath, PropertiesLogFile.GetLogFileName(time,fileName)),
                        new DeflectionLogFile(settingsPath,tempPath, DeflectionLogFile.GetLogFileName(time,fileName), developmentModeActive)
                    });
                        // Inside this loop, logger refers to this PrintLogger, not to the class's
                        // log4net logger.
                        PrintLogger logger = new PrintLogger(voxelDetector, item.Job.GetMoveInstructions().Count, logFiles, time);

                        Pos3D startPos = Bot.GetCurrentStagePos();
                        Pos2D transformedStartPos2D = startPos.ToXY();

                        // Trigger output is switched on for each job, and only the outer finally
                        // block sets the mode back to Unmodified.
                        Bot.SetBuffer5Mode(Buffer5Mode.TriggerOutput);
                        // When a job times out it calls Cancel; the second timeout action does
                        // nothing.
                        item.Job.UpdateTimeoutConfiguration(timeoutDuration, new TimeOutAction(() => Cancel(), "", "", false), tipBreathingTimeoutDuration, new TimeOutAction(() => { return; }, "", "", false));
                        //reset parameters
                        AverageVoxelTime = 0;
                        AveragePrintSpeedLast10Voxels = 0;
                        AverageVoxelTimeLast10Voxels = 0;
                        LastNVoxelTime = 0;
                        LastNVoxels = 0;

                        //passing parameters
                        item.Job.ApproachDetectionThreshold = ApproachDetectionThreshold;
                        // The parameters are copied into each job just before it starts, so values
                        // loaded through LoadParameters before pressing Map take effect. A change
                        // made while a job runs reaches only the jobs that follow.
                        item.Job.InitialApproachSpeed = InitialApproachSpeed;
                        item.Job.InitialRetractDistance = InitialRetractDistance;
                        item.Job.PrintRetractDistance = PrintRetractDistance;
                        item.Job.DetectionWindowStandard = DetectionWindowStandard;
                        item.Job.DetectionWindowStandardIdle = DetectionWindowStandardIdle;
                        item.Job.WaitTimeBeforeApproach = WaitTimeBeforeApproach;
                        item.Job.VoxelRetractHeight = VoxelRetractHeight;
                        item.Job.ThresholdStandard = ThresholdStandard;
                        item.Job.ThresholdStandardIdle = ThresholdStandardIdle;
                        item.Job.ThresholdSensitive = ThresholdSensitive;
                        item.Job.ThresholdSensitiveMax = ThresholdSensitiveMax;
                        item.Job.ThresholdSensitiveMin = ThresholdSensitiveMin;
                        item.Job.TriggerEstimate = TriggerEstimate;
                        item.Job.MuteAfterStageMotion = MuteAfterStageMotion;
                        if (item.Orientation == Orientation.Horizontal)
                        {
                            OrientationOfPointsDescription = "Processing of horizontally oriented points:";
                        }
                        else
                        {
                            OrientationOfPointsDescription = "Processing of vertically oriented points:";
                        }
                        try
                        {
                            // The substrate name is written into the hashtag parameters right
                            // before printing, so it reflects the name at run time.
                            item.Job.PrintStructure.HashtagParameters["Substrate"] = SubstrateName;
                            // Wait blocks this background thread until the job finishes, which
                            // keeps the jobs strictly one after another.
                            PrintManager.PrintAsync(item.Job, logger, UpdateProgress, ProcessTypeEnum.MappingProcess).Wait();
                        }
                        catch (AggregateException e) when (e.InnerException != null)
                        {
                            // needed, otherwise the complete stacktrace of the whole task will be shown
                            // instead we want to show the stacktrace of the inner exception only
                            throw e.InnerException;
                        }
                        // Results are plotted and kept for an orientation only when its log file
                        // recorded any.
                        if (mappingLogFile.MappingResults.Count > 0)
                        {
                            DrawPlots(mappingLogFile.MappingResults, mappingLogFile.approachPos.ToVector2D(), item.Orientation);
                            if (item.Orientation == Orientation.Horizontal) mappingResultsHorizontal = mappingLogFile.MappingResults;
                            else if (item.Orientation == Orientation.Vertical) mappingResultsVertical = mappingLogFile.MappingResults;
                        }
                        // After each job the Z axis is raised by SafetyRetractDistance before the
                        // next job or the end of the run.
                        BotChauffeur.AddSafetyRetractDistanceToCurrentZ(Bot, SafetyRetractDistance);
                    }

                    // The timestamp is formatted as year-month-day_hour-minute-second with the
                    // invariant culture and passed to both the store and the new MapResult.
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) ?? "";
                    // The approach position comes from the log file of the last job processed.
                    this.storingAndRestoringData.StoreMappingResult(timestamp, mappingResultsHorizontal, mappingResultsVertical, TargetPositionOfPrintFile, mappingLogFile.approachPos.ToVector2D());
                    MapResult currentResult = new MapResult(timestamp, mappingResultsHorizontal, mappingResultsVertical, TargetPositionOfPrintFile, mappingLogFile.approachPos.ToVector2D());
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MappingResults.Add(currentResult); // Register to event handlers
                    });
                    // Selects the new entry; its name reaches MappingResultsNames through the
                    // collection-changed handler.
                    SelectedMapResult = currentResult.NameOfMapFile;

                }
                catch (Exception e)
                {
                    // The exception is logged with the class logger and shown in a message box,
                    // and the restore steps in finally still run.
                    ErrorMessage = "Error during mapping";
                    logger.Error("Error during mapping", e);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        CustomMessageBox.Show("Warning", e.StackTrace, e.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "");
                    });
                }
                finally
                {
                    substrateNameClass.SubstrateEditingEnabled = true;
                    environment.EnableDisableDropdowns(true);
                    Bot.SetBuffer5Mode(Buffer5Mode.Unmodified);
                    VisibilityOfProgress = Visibility.Hidden;
                    multiUsedFunctions.IsMappingOrPrintingInProgress(false);
                }
            });


        }
        private string selectedMapResult;
        public string SelectedMapResult
        {
            get
            {
                return selectedMapResult;
            }
            set
            {
                selectedMapResult = value;
                NotifyPropertyChanged(nameof(SelectedMapResult));
            }
        }

        /// <summary>
        /// Draws both lines of a stored result again with one start position for both; the two plot
        /// callbacks must be attached, since they are called without a null check.
        /// </summary>
        public void RedrawOldPlots(IList<MoveInstruction> horizontalMoveInstructions, IList<MoveInstruction> verticalMoveInstructions, Vector2D startPos2D)
        {
            DrawPlotX(horizontalMoveInstructions, startPos2D);
            DrawPlotY(verticalMoveInstructions, startPos2D);
        }
        /// <summary>
        /// Sends horizontal results to DrawPlotX and vertical results to DrawPlotY; any other
        /// orientation draws nothing.
        /// </summary>
        private void DrawPlots(IList<MoveInstruction> moveInstructions, Vector2D pos2D, Orientation orientation)
        {
            if (orientation == Orientation.Horizontal)
            {
                DrawPlotX(moveInstructions, pos2D);

            }
            else if (orientation == Orientation.Vertical)
            {
                DrawPlotY(moveInstructions, pos2D);
            }
        }

        /// <summary>
        /// Example with the initial one-minute duration: a ZHeightFromLast10Voxels of 30 gives a
        /// speed of 0.5, and after more than 10 processed points the voxel time is 6000 ms. The
        /// status text takes the form "(3/20): " followed by the current instruction as a 3D
        /// vector.
        /// </summary>
        protected void UpdateProgress(PrintProgress progress)
        {
            LastNVoxels = progress.LatestProgress;
            AveragePrintSpeedLast10Voxels = progress.CurrentMoveInstruction.ZHeightFromLast10Voxels != 0 ?
                (float)(progress.CurrentMoveInstruction.ZHeightFromLast10Voxels / LastTenVoxelsPrintDuration.ToSeconds()) : 0;
            AverageVoxelTimeLast10Voxels = progress.Processed > 10 ? LastTenVoxelsPrintDuration.ToMilliseconds() / 10d : 0;
            CurrentState = $"({progress.Processed}/{progress.Count}): {progress.CurrentMoveInstruction.ToVector3D()}";
        }

        /// <summary>
        /// Only a change of State updates the status text; all other property changes are ignored.
        /// </summary>
        private void PrintManager_PropertyChanged(object a, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "State")
            {
                SetCurrentState(PrintManager.State);
            }
        }

        /// <summary>
        /// Printing leaves CurrentState as it is, so the text from UpdateProgress remains, and
        /// AbortedDuringPrinting appends " Aborted" to that text. An unknown state throws
        /// ArgumentOutOfRangeException out of the PropertyChanged handler.
        /// </summary>
        private void SetCurrentState(IPrintManager.PrintManagerState state)
        {

            switch (state)
            {
                case IPrintManager.PrintManagerState.Waiting:
                    CurrentState = string.Empty;
                    break;
                case IPrintManager.PrintManagerState.MovingToStartPosition:
                    CurrentState = "Moving to start position...";
                    break;
                case IPrintManager.PrintManagerState.WaitingBeforeApproach:
                    CurrentState = "Waiting before approach...";
                    break;
                case IPrintManager.PrintManagerState.Approaching:
                    CurrentState = "Approaching...";
                    break;
                case IPrintManager.PrintManagerState.Aborted:
                    CurrentState = "Aborted";
                    break;
                case IPrintManager.PrintManagerState.AbortedDuringPrinting:
                    CurrentState += " Aborted";
                    break;
                case IPrintManager.PrintManagerState.CheckingForCollision:
                    CurrentState = " Collision check is in progress";
                    break;
                case IPrintManager.PrintManagerState.Printing:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(state));
            }
        }

        /// <summary>
        /// Calls PrintManager.Cancel only when the manager is not Waiting, so cancelling while idle
        /// does nothing, and it returns true in every case. Jobs also use it as their timeout
        /// action.
        /// </summary>
        public virtual bool Cancel()
        {
            if (PrintManager.State != IPrintManager.PrintManagerState.Waiting)
            {
                PrintManager.Cancel();
            }
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property when no name is passed.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #region Transfering stuff
        /// <summary>
        /// Zero until a map is loaded; LoadMap then sets it, in micrometres, to the file's target
        /// point.
        /// </summary>
        private Vector2D TargetPositionOfPrintFile = new Vector2D(Length.Zero, Length.Zero);
        string orientationOfPointsDescription = "";
        /// <summary>
        /// Heading shown during Map for the line currently being processed.
        /// </summary>
        public string OrientationOfPointsDescription 
        {
           get
           {
                return orientationOfPointsDescription;
           }
           set
           {
                orientationOfPointsDescription = value;
                NotifyPropertyChanged(nameof(OrientationOfPointsDescription));
            }
        }

        // Rotation of the mapping substrate
		private Angle rotationAngleStageControl;
        // Center of the mapping substrate
        private Vector2D centerSubstrateCoordinateSystem;
        /// <summary>
        /// The file version is compared for exact equality, so a newer version is refused just like
        /// an older one.
        /// </summary>
        private const int SupportedMappingFileVersion = 3;
        #endregion
        #region PrintManager Handling
        /// <summary>
        /// Mapping parameters: defaults come from instrument settings on the first PerformOnLoad,
        /// LoadParameters overrides them after range checks, and Map copies them into each job when
        /// it starts that job.
        /// </summary>
        public Deflection ApproachDetectionThreshold { get; protected set; }

        public Velocity InitialApproachSpeed { get; protected set; }

        public Length InitialRetractDistance { get; protected set; }

        public Length PrintRetractDistance { get; protected set; }

        public byte DetectionWindowStandard { get; protected set; }

        public byte DetectionWindowStandardIdle { get; protected set; }

        public Deflection ThresholdStandard { get; protected set; }

        public Deflection ThresholdStandardIdle { get; protected set; }

        public Deflection ThresholdSensitive { get; protected set; }

        public Deflection ThresholdSensitiveMin { get; protected set; }

        public Deflection ThresholdSensitiveMax { get; protected set; }

        public ushort TriggerEstimate { get; protected set; }

        public byte MuteAfterStageMotion { get; protected set; }

        public Time WaitTimeBeforeApproach { get; protected set; }

        public Length VoxelRetractHeight { get; protected set; }

        public string RecordLogFiles { get; protected set; }

        #endregion
    }
}
