/*
 * Drives a mapping tool. It reads an XML file that describes a target point and a horizontal
 * and/or vertical line of points, and builds one probing job per orientation. It previews those
 * points, runs the jobs one after another through a print manager on a background task, and keeps
 * a list of named mapping results. The worktable's SubstrateCoordinatesAreSet event supplies the
 * substrate center and rotation angle that LoadMap and TransferPoint rely on. LoadMap fills
 * OrientedPrintJobs, which GoToMap and Map then walk, so a map has to be loaded before either does
 * useful work. PerformOnLoad creates the print manager and reads the mapping settings on its first
 * call, and LoadParameters can overwrite them later from a JSON file. UI state is published
 * through PropertyChanged, while dialogs and collection edits are pushed onto the WPF dispatcher
 * because mapping runs off the UI thread.
 */
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Base.Commands;
using Telvanex.Classes;
using Telvanex.Classes.Models;
using Telvanex.Controls.Dialogs;
using Telvanex.Controls.MagnificationWindow;
using Telvanex.Controls.Overlay;
using Telvanex.Devices;
using Telvanex.PPI;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using log4net;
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
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using System.Windows.Threading;
using Environment = Telvanex.Actions.Environment;
using MapResult = Tools.Mapping.MappingTool.MapResult;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Orientation = System.Windows.Controls.Orientation;

namespace Telvanex.Tools
{
    /// <summary>
    /// View model behind the mapping tool. It reports failures through ErrorMessage and HasError,
    /// and shows each failure in a message box as well.
    /// </summary>
    public class MappingVM : INotifyPropertyChanged, Telvanex.Base.Controls.IErrorProvider
    {
        /// <summary>
        /// Kept in step with SubstrateNameClass by the SubstrateNameChanged handler. Map uses it as
        /// the prefix of every log file name and writes it into the job's "Substrate" hashtag
        /// parameter.
        /// </summary>
        private string SubstrateName = "";
        /// <summary>
        /// Map sets this to Visible at the start of each job and back to Collapsed in its finally
        /// block, so the progress display hides even after a failed run.
        /// </summary>
        private Visibility visibilityOfProgress = Visibility.Collapsed;

        /// <summary>
        /// Paths of the temporary CSV files that LoadMap writes and hands to the jobs. LoadMap's
        /// finally block deletes them and sets them back to null, so a later call never deletes a
        /// stale path.
        /// </summary>
        private string tempPathHorizontal;
        private string tempPathVertical;
        private readonly ILog logger;
        private Telvanex.Worktable.Worktable worktable;
        private Telvanex.DataManager.DataManager dataManager;
        /// <summary>
        /// Read once in the constructor from the software flavor flags. It decides whether LoadMap
        /// builds a PrintJob that knows the export directory or a TempPrintJob, and it is passed on
        /// to DeflectionLogFile.
        /// </summary>
        private readonly bool developmentModeActive;
        private Telvanex.Settings.SettingsHandler settingsHandler;

        private Classes.FunctionsUsedInPrinting3DAndListTool multiUsedFunctions;
        private Devices.Bot Bot;
        /// <summary>
        /// Created on the first LoadParameters call and reused after that.
        /// </summary>
        private SaveAndLoadJson SaveAndLoadParameters;
        private Environment environment;

        /// <summary>
        /// Filled from the settings in PerformOnLoad, or from the JSON value in minutes by
        /// SetParameters. Map hands it to every job together with a timeout action that calls
        /// Cancel.
        /// </summary>
        private Time timeoutDuration;

        /// <summary>
        /// Set only in PerformOnLoad, from the same TimeOutDuration setting as timeoutDuration. The
        /// timeout action paired with it in Map returns without doing anything.
        /// </summary>
        private Time tipBreathingTimeoutDuration;


        /// <summary>
        /// After each job, Map adds this distance to the current Z through BotChauffeur, so the tip
        /// is raised between the horizontal and vertical runs and again at the end.
        /// </summary>
        private Length SafetyRetractDistance;

        /// <summary>
        /// Target point from the map file, in micrometres in substrate coordinates. LoadMap sets it
        /// only after a successful load; TransferPoint rotates it, and Map stores it with each
        /// result.
        /// </summary>
        private Vector2D TargetPositionOfPrintFile = new Vector2D(Length.Zero, Length.Zero);




        private Actions.Print3D.PrintJob PrintJobHorizontal;
        private Actions.Print3D.PrintJob PrintJobVertical;

        /// <summary>
        /// Holds zero, one or two entries, with the horizontal job ahead of the vertical one when
        /// both exist. GoToMap moves to entry 0 and Map runs the entries in list order. LoadMap
        /// replaces the list before showing its dialog.
        /// </summary>
        IList<JobAndOrientation> OrientedPrintJobs;

        /// <summary>
        /// Stays null until the first PerformOnLoad, so Map and Cancel need that call to have
        /// happened.
        /// </summary>
        Actions.Print3D.PrintManager PrintManager;

        public Action DrawPlotX1;

        /// <summary>
        /// Assigned by the view and called through Invoke with no null check in DrawPlots and
        /// RedrawOldPlots, so both delegates must be set before a mapping run or a redraw.
        /// </summary>
        public Action<IList<Actions.Print3D.MoveInstruction>, Vector2D> DrawPlotX;
        public Action<IList<Actions.Print3D.MoveInstruction>, Vector2D> DrawPlotY;
        /// <summary>
        /// Called through the null-conditional operator at the start of Map, so leaving these unset
        /// is allowed.
        /// </summary>
        public Action ClearPlotX;
        public Action ClearPlotY;

        /// <summary>
        /// Selected X in micrometres in stage coordinates. LoadMap sets it to the target point's
        /// stage position and TransferPoint reads it back.
        /// </summary>
        private double xAxisSelection;

        /// <summary>
        /// Public backing field for IsLoadingMapEnabled. Writing the field directly skips the
        /// change notification.
        /// </summary>
        public bool isLoadingMapEnabled;

        /// <summary>
        /// Raised by the XAxisSelection and YAxisSelection setters, so the view's plot cursors
        /// follow selections set in code.
        /// </summary>
        public Action<double> SelectionChangedX;
        public Action<double> SelectionChangedY;


        private double yAxisSelection;


        /// <summary>
        /// Becomes true only at the very end of a successful LoadMap. A failed load, a failed
        /// transfer or a new substrate coordinate system sets it back to false, and PerformOnLoad
        /// redraws the preview while it is true.
        /// </summary>
        private bool isMappingFileLoaded;

        private string currentState = "";
        private string orientationOfPointsDescription = "";
        /// <summary>
        /// Replaced for every job in Map. After the loop it holds the last job's log, and its
        /// approachPos is the one stored with the result.
        /// </summary>
        private Actions.Print3D.Logging.MappingLogFile mappingLogFile;
        private SubstrateNameClass substrateNameClass;
        private ChamberInfoNew chamberInfo;




        /// <summary>
        /// The two center/translation points and the angle of the last mapping are saved to make a restore with the REVERT button possible.
        /// </summary>
        private Telvanex.Shared.Units.Pos2D LastSavedCenterOfSubstrateCoordSystem;

        /// <summary>
        /// Saved by TransferPoint before it applies a new offset and angle, so RevertCmd can
        /// restore them.
        /// </summary>
        private Telvanex.Shared.Units.Angle LastSavedRotationAngle;

        /// <summary>
        /// UpdateProgress divides by this value. With the default of one minute, a Z gain of 30
        /// over the last ten voxels gives a speed of 30 / 60 = 0.5, and the ten-voxel time becomes
        /// 60000 / 10 = 6000 ms.
        /// </summary>
        protected Time LastTenVoxelsPrintDuration = Time.FromMinutes(1);

        private string errorMessage;

        /// <summary>
        /// Mirrors CanExecute of the shared move command. The view uses it to block new movement
        /// while a move is running.
        /// </summary>
        private bool isMovementCmdNotExecuting = true;

        private bool isRevertButtonEnabled;

        /// <summary>
        /// Shared store of mapping results. It seeds MappingResults on the first load, receives
        /// every new result from Map, and raises MappingResultsRefill when it reloads.
        /// </summary>
        private StoringAndRestoringData storingAndRestoringData;
        private bool useTimestampInFileName = true;
        private bool areMappingToolButtonsEnabled = true;

        /// <summary>
        /// Created in the first PerformOnLoad from the stored results. Its CollectionChanged
        /// handler copies the names of added items into mappingResultsNames.
        /// </summary>
        private ObservableCollection<MapResult> mappingResult;
        private ObservableCollection<string> mappingResultsNames;
        private bool isComboBoxEnabled;
        private bool isSubstrateConfirmed;
        private bool isChamberIDConfirmed;

        private double averageVoxelTimeLast10Voxels;

        private double averageVoxelTime;
        private double averagePrintSpeedLast10Voxels;

        /// <summary>
        /// The current angle of the stage-coordinates (given in windows rotation convention).
        /// </summary>
        private Angle rotationAngleStageControl;

        /// <summary>
        /// Offset reported by SubstrateCoordinatesAreSet. LoadMap rotates about it, and
        /// TransferPoint records it as the center to revert to.
        /// </summary>
        private Vector2D centerSubstrateCoordinateSystem;

        private ContentScaler gridPreviewControl;


        /// <summary>
        /// Non-null while a preview is shown. RemovePreview uses the null check to do nothing when
        /// there is no preview.
        /// </summary>
        private ScaledContent scaledContent;
        private double lastNVoxelTime;
        private int lastNVoxels;
        /// <summary>
        /// Structures behind the preview dots. Draw rebuilds the list from OrientedPrintJobs, and a
        /// new substrate coordinate system empties it.
        /// </summary>
        private IList<Actions.Print3D.PrintStructure> printStructures;
        private ScaledPreviewTool previewTool;

        /// <summary>
        /// Bounding box of the previewed points, in micrometres. LoadMap resets it to the extreme
        /// values and DrawGridPanel only ever widens it, so redraws never shrink it before the next
        /// load.
        /// </summary>
        private Telvanex.Shared.Units.Length MinX;
        private Telvanex.Shared.Units.Length MinY;
        private Telvanex.Shared.Units.Length MaxX;
        private Telvanex.Shared.Units.Length MaxY;

        private string selectedMapResult;
        private bool isSetButtonEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises a notification on every set, even when the value does not change.
        /// </summary>
        public System.Windows.Visibility VisibilityOfProgress
        {
            get => this.visibilityOfProgress;
            set
            {
                this.visibilityOfProgress = value;
                this.NotifyPropertyChanged(nameof(this.VisibilityOfProgress));
            }
        }

        public double AverageVoxelTime
        {
            get => this.averageVoxelTime;
            protected set
            {
                // object.Equals on boxed doubles counts NaN as equal to NaN, so setting NaN twice
                // raises only one notification.
                if (object.Equals(this.averageVoxelTime, value)) return;
                this.averageVoxelTime = value;
                this.NotifyPropertyChanged();
            }
        }

        public double AverageVoxelTimeLast10Voxels
        {
            get => this.averageVoxelTimeLast10Voxels;
            protected set
            {
                if (object.Equals(this.averageVoxelTimeLast10Voxels, value)) return;
                this.averageVoxelTimeLast10Voxels = value;
                this.NotifyPropertyChanged();
            }
        }

        public double AveragePrintSpeedLast10Voxels
        {
            get => this.averagePrintSpeedLast10Voxels;
            protected set
            {
                if (object.Equals(this.averagePrintSpeedLast10Voxels, value)) return;
                this.averagePrintSpeedLast10Voxels = value;
                this.NotifyPropertyChanged();
            }
        }

        public int LastNVoxels
        {
            get => this.lastNVoxels;
            protected set
            {
                if (object.Equals(this.lastNVoxels, value)) return;
                this.lastNVoxels = value;
                this.NotifyPropertyChanged();
            }
        }

        public double LastNVoxelTime
        {
            get => this.lastNVoxelTime;
            protected set
            {
                if (object.Equals(this.lastNVoxelTime, value)) return;
                this.lastNVoxelTime = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Written both by UpdateProgress and by SetCurrentState, either of which may run on the
        /// print manager's thread during a run.
        /// </summary>
        public string CurrentState
        {
            get => currentState;
            set {
                currentState = value;
                this.NotifyPropertyChanged();
            }
        }

        public string OrientationOfPointsDescription
        {
            get => orientationOfPointsDescription;
            set
            {
                orientationOfPointsDescription = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The mapping parameters below are first read from the instrument settings in
        /// PerformOnLoad, may be replaced by SetParameters, and are copied onto each job when Map
        /// starts it.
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

        /// <summary>
        /// Bound by the view. The constructor creates each of them, and each wraps one private
        /// method of this class.
        /// </summary>
        public ICommand LoadMapCmd { get; private set; }
        public ICommand GoToMapCmd { get; private set; }
        public ICommand LoadParametersCmd { get; private set; }
        public ICommand MapCmd { get; private set; }

        public ICommand TransferSelectedPositionCmd { get; private set; }
        public ICommand RevertCmd { get; private set; }
        public ICommand AbortCmd { get; }
        /// <summary>
        /// Starts at -5 µm in the constructor and is then replaced by the settings or the JSON
        /// parameters. LoadMap uses it as the Z of every generated point, so changing it does not
        /// affect jobs that are already built.
        /// </summary>
        public Length MapHeight { get; private set; }


        /// <summary>
        /// Raises SelectionChangedX before PropertyChanged. YAxisSelection does the same two steps
        /// in the opposite order.
        /// </summary>
        public double XAxisSelection
        {
            get => xAxisSelection;
            set
            {
                xAxisSelection = value;
                SelectionChangedX?.Invoke(XAxisSelection);
                this.NotifyPropertyChanged(nameof(XAxisSelection));
            }
        }

        public bool IsLoadingMapEnabled
        {
            get => isLoadingMapEnabled;
            set
            {
                isLoadingMapEnabled = value;
                NotifyPropertyChanged(nameof(IsLoadingMapEnabled));
            }
        }

        public double YAxisSelection
        {
            get => yAxisSelection;
            set
            {
                yAxisSelection = value;
                this.NotifyPropertyChanged(nameof(YAxisSelection));
                SelectionChangedY?.Invoke(YAxisSelection);
            }
        }

        public bool IsMappingFileLoaded
        {
            get => isMappingFileLoaded;
            set
            {
                isMappingFileLoaded = value;
                NotifyPropertyChanged(nameof(IsMappingFileLoaded));
            }
        }

        public bool IsMovementCmdNotExecuting
        {
            get => isMovementCmdNotExecuting;
            set
            {
                this.isMovementCmdNotExecuting = value;
                this.NotifyPropertyChanged(nameof(this.IsMovementCmdNotExecuting));
            }
        }

        /// <summary>
        /// Goes through the property so that the plot callback and the change notification both
        /// fire.
        /// </summary>
        public void SetSelectedValuesX(double X)
        {
            this.XAxisSelection = X;
        }

        public void SetSelectedValuesY(double Y)
        {
            this.YAxisSelection = Y;
        }

        /// <summary>
        /// Reapplies the offset and angle that TransferPoint saved. It then disables the button, so
        /// each transfer can be reverted only once.
        /// </summary>
        private void RevertToOldMappingAndRotationCenter()
        {
            this.worktable.SetSubstrateOffsetAndAngle(this.LastSavedCenterOfSubstrateCoordSystem.ToVector2D(), this.LastSavedRotationAngle, true);
            this.IsRevertButtonEnabled = false;
        }

        /// <summary>
        /// Moves the substrate origin so that the file's target point falls on the position picked
        /// in the plots. The target is rotated about the stage origin by the current angle, and the
        /// new offset is the picked stage position minus that rotated target. For example, at 0°
        /// with a target of (100, 50) µm and a pick of (1000, 2000) µm, the offset becomes (900,
        /// 1950) µm.
        /// </summary>
        public void TransferPoint()
        {
            try
            {
                // A counterclockwise rotation about zero. At 90°, a target of (100, 0) µm becomes
                // (0, 100) µm.
                Vector2D translation = RotateCounterclockwise(TargetPositionOfPrintFile.X.ToMicrometer(), TargetPositionOfPrintFile.Y.ToMicrometer(), Vector2D.Zero, this.rotationAngleStageControl);

                //Ab hier wird die neue Rotation berechnet...    
                this.LastSavedCenterOfSubstrateCoordSystem = new Pos2D(this.centerSubstrateCoordinateSystem.X, this.centerSubstrateCoordinateSystem.Y, this.worktable.StageCoordinates);

                // Compute the position of the selected point in the stage system.
                var transferedSelectedPositionStageCoords = new Pos2D(
                    Length.FromMicrometer(this.XAxisSelection),
                    Length.FromMicrometer(this.YAxisSelection),
                    LastSavedCenterOfSubstrateCoordSystem.CoordinateSystem);

                // The old center and angle are captured before SetSubstrateOffsetAndAngle runs,
                // because that call replaces them.
                this.LastSavedRotationAngle = this.rotationAngleStageControl;

                // Compute the translation required to move the selected point to (0,0).
                var transferTranslation = new Pos2D(
                    transferedSelectedPositionStageCoords.X - translation.X,
                    transferedSelectedPositionStageCoords.Y - translation.Y,
                    LastSavedCenterOfSubstrateCoordSystem.CoordinateSystem);


                // Update the coordinate system offset to move the selected point to (0,0).
                this.worktable.SetSubstrateOffsetAndAngle(transferTranslation.ToVector2D(), this.rotationAngleStageControl, true);
                this.IsRevertButtonEnabled = true;
            }
            catch (Exception ex)
            {
                // Any failure shows a dialog, sets the error text and marks the map as not loaded,
                // so the user has to load it again.
                Application.Current.Dispatcher.Invoke(() => { CustomMessageBox.Show("Error in transferring selected point", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK"); });
                ErrorMessage = "Error in transfering point";
                logger.Error(ex);
                this.IsMappingFileLoaded = false;
            }
        }


        /// <summary>
        /// Derived purely from ErrorMessage, so setting an empty string clears the error state.
        /// </summary>
        public bool HasError
        {
            get => !string.IsNullOrEmpty(this.ErrorMessage);
        }

        public string ErrorMessage
        {
            get => this.errorMessage;
            // Raises HasError as well as ErrorMessage, because HasError has no field of its own
            // and depends on this value.
            private set
            {
                this.errorMessage = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.HasError)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ErrorMessage)));
            }
        }

        /// <summary>
        /// Whether the mapping result file should have a timestamp in the name
        /// </summary>
        public bool UseTimestampInFileName
        {
            get => this.useTimestampInFileName;
            set => this.useTimestampInFileName = value;
        }

        /// <summary>
        /// Whether or not the revert-button is enabled.
        /// </summary>
        public bool IsRevertButtonEnabled
        {
            get => this.isRevertButtonEnabled;
            set
            {
                this.isRevertButtonEnabled = value;
                this.NotifyPropertyChanged(nameof(this.IsRevertButtonEnabled));
            }
        }

        public bool IsSetButtonEnabled
        {
            get => this.isSetButtonEnabled;
            set
            {
                this.isSetButtonEnabled = value;
                this.NotifyPropertyChanged(nameof(this.IsSetButtonEnabled));
            }
        }

        public bool AreMappingToolButtonsEnabled
        {
            get => this.areMappingToolButtonsEnabled;
            set
            {
                this.areMappingToolButtonsEnabled = value;
                this.NotifyPropertyChanged(nameof(this.AreMappingToolButtonsEnabled));
            }
        }

        /// <summary>
        /// Replacing the collection raises no PropertyChanged and does not move the
        /// CollectionChanged subscription. PerformOnLoad attaches that handler once, to the
        /// collection it creates.
        /// </summary>
        public ObservableCollection<MapResult> MappingResults
        {
            get => this.mappingResult;
            set
            {
                mappingResult = value;
            }

        }

        public ObservableCollection<string> MappingResultsNames
        {
            get => this.mappingResultsNames;
            set
            {
                mappingResultsNames = value;
                this.NotifyPropertyChanged(nameof(this.MappingResultsNames));
            }
        }

        public bool IsComboBoxEnabled
        {
            get => this.isComboBoxEnabled;
            set
            {
                this.isComboBoxEnabled = value;
                this.NotifyPropertyChanged(nameof(this.IsComboBoxEnabled));
            }
        }

        public bool IsSubstrateConfirmed
        {
            get => this.isSubstrateConfirmed;
            set
            {
                this.isSubstrateConfirmed = value;
                this.NotifyPropertyChanged(nameof(this.IsSubstrateConfirmed));
            }
        }

        public bool IsChamberIDConfirmed
        {
            get => this.isChamberIDConfirmed;
            set
            {
                this.isChamberIDConfirmed = value;
                this.NotifyPropertyChanged(nameof(this.IsChamberIDConfirmed));
            }
        }

        /// <summary>
        /// Handler for the static SubstrateConfirmationChange event of SubstrateNameClass.
        /// </summary>
        private void SubstrateConfirmationChanged(bool change)
        {
            this.IsSubstrateConfirmed = change;    
        }

        private void ChamberIDConfirmationChanged(bool change)
        {
            this.IsChamberIDConfirmed = change;
        }

        private void SubstrateNameChanged(string name)
        {
            this.SubstrateName = name;    
        }

        /// <summary>
        /// Gathers the services from the environment, creates the commands, subscribes to the
        /// worktable, substrate and chamber events, and makes sure the export directory exists. The
        /// print manager is not created here; PerformOnLoad creates it.
        /// </summary>
        public MappingVM(Environment env)
        {
            this.logger = LogFactory.GetLogger(typeof(MappingVM));
            this.environment = env;

            this.worktable = env.Worktable;
            this.Bot = env.EnvironmentModel.Bot;
            this.multiUsedFunctions = env.MultiUsedFunctions;
            this.dataManager = env.EnvironmentModel.DataManager;

            // At this point nothing has assigned SelectionChangedX yet, so only the field and the
            // notification change.
            this.XAxisSelection = 0;

            this.developmentModeActive = env.EnvironmentModel.Flavor.HasFlag(SoftwareFlavor.Development);

            this.settingsHandler = env.Settings;

            LoadMapCmd = new DelegateCommand(_ => LoadMap());
            GoToMapCmd = new DelegateCommand(_ => GoToMap());
            LoadParametersCmd = new DelegateCommand(_ => LoadParameters());
            MapCmd = new DelegateCommand(_ => Map());
            AbortCmd = new DelegateCmd(_ => Cancel());
            TransferSelectedPositionCmd = new DelegateCmd(_ => this.TransferPoint());
            RevertCmd = new DelegateCmd(_ => this.RevertToOldMappingAndRotationCenter());


            MapHeight = Length.FromMicrometer(-5);

            this.OrientedPrintJobs = new List<JobAndOrientation>();

            // Directory.CreateDirectory does nothing when the folder already exists, so running
            // this constructor more than once is fine.
            Directory.CreateDirectory(settingsHandler.SystemSettings.SubstrateMapsExportDirectory);

            // Map raises this signal with true at the start of a run and false at the end, which
            // disables the tool's buttons while mapping or printing is in progress.
            this.multiUsedFunctions.IsMappingOrPrintingInProgress += MultiUsedFunctions_ArePrintingAndMappingEnabled;
            this.worktable.SubstrateCoordinatesAreSet += Worktable_SubstrateCoordinatesAreSet;

            this.storingAndRestoringData = env.StoringAndRestoringData;

            // Recomputes the flag from CanExecute every time the shared move command reports a
            // change.
            this.multiUsedFunctions.MoveToTravelHeightAndStartPosCmd.CanExecuteChanged += (s, e) =>
            {
                this.IsMovementCmdNotExecuting = this.multiUsedFunctions.MoveToTravelHeightAndStartPosCmd.CanExecute(new object());
            };

            this.substrateNameClass = this.environment.SubstrateNameClass;
            this.environment.SubstrateNameClass.MapResultsRemove += this.Mapping_RemoveMapResults;
            // These two are static events of SubstrateNameClass, so they keep a reference to this
            // view model for as long as it stays subscribed.
            SubstrateNameClass.SubstrateConfirmationChange += this.SubstrateConfirmationChanged;
            SubstrateNameClass.SubstrateNameChanged += this.SubstrateNameChanged;
            // The events only report later changes, so the current confirmation and name are
            // copied once here.
            this.IsSubstrateConfirmed = env.SubstrateNameClass.IsSubstrateConfirmed;
            this.SubstrateName = env.SubstrateNameClass.SubstrateName;
            this.chamberInfo = env.ChamberInfo;
            this.chamberInfo.ChamberIDConfirmationChange += this.ChamberIDConfirmationChanged;
        }

        /// <summary>
        /// Handles only Add, so every result added to MappingResults also shows up by name in the
        /// combo box. Removals are not mirrored; Mapping_RemoveMapResults clears both lists
        /// together.
        /// </summary>
        private void MappingResults_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var map in e.NewItems)
                {
                    this.MappingResultsNames.Add((map as MapResult).NameOfMapFile);
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly. The settings block runs only while PrintManager is null and the
        /// results block only while firstLoad is set. The bot check runs on every call, and the
        /// preview is redrawn when a map is loaded.
        /// </summary>
        public void PerformOnLoad()
        {
            try
            {
                if (this.PrintManager == null)
                {
                    this.PrintManager = new Actions.Print3D.PrintManager(environment);
                    this.PrintManager.PropertyChanged += this.PrintManager_PropertyChanged;

                    this.ApproachDetectionThreshold = settingsHandler.InstrumentSettings.MappingSettings.ApproachDetectionThreshold;
                    this.InitialApproachSpeed = settingsHandler.InstrumentSettings.MappingSettings.InitialApproachSpeed;
                    this.InitialRetractDistance = settingsHandler.InstrumentSettings.MappingSettings.InitialRetractHeight;
                    this.PrintRetractDistance = settingsHandler.InstrumentSettings.MappingSettings.PrintRetractDistance;
                    this.SafetyRetractDistance = settingsHandler.InstrumentSettings.MappingSettings.SafetyRetractDistance;

                    this.DetectionWindowStandard = settingsHandler.InstrumentSettings.MappingSettings.DetectionWindowStandard;
                    this.DetectionWindowStandardIdle = settingsHandler.InstrumentSettings.MappingSettings.DetectionWindowStandardIdle;
                    this.WaitTimeBeforeApproach = settingsHandler.InstrumentSettings.MappingSettings.WaitTimeBeforeApproach;
                    this.VoxelRetractHeight = settingsHandler.InstrumentSettings.MappingSettings.VoxelRetractHeight;

                    this.ThresholdStandard = settingsHandler.InstrumentSettings.MappingSettings.ThresholdStandard;
                    this.ThresholdStandardIdle = settingsHandler.InstrumentSettings.MappingSettings.ThresholdStandardIdle;

                    this.ThresholdSensitive = settingsHandler.InstrumentSettings.MappingSettings.ThresholdSensitive;

                    this.ThresholdSensitiveMax = settingsHandler.InstrumentSettings.MappingSettings.ThresholdSensitiveMax;

                    this.ThresholdSensitiveMin = settingsHandler.InstrumentSettings.MappingSettings.ThresholdSensitiveMin;

                    this.timeoutDuration = settingsHandler.InstrumentSettings.MappingSettings.TimeOutDuration;

                    // Both timeouts start from the same setting. SetParameters later updates only
                    // timeoutDuration.
                    this.tipBreathingTimeoutDuration = settingsHandler.InstrumentSettings.MappingSettings.TimeOutDuration;

                    this.TriggerEstimate = settingsHandler.InstrumentSettings.MappingSettings.TriggerEstimate;

                    this.MuteAfterStageMotion = settingsHandler.InstrumentSettings.MappingSettings.MuteAfterStageMotion;

                    this.MapHeight = settingsHandler.InstrumentSettings.MappingSettings.MapHeight;

                }


                this.environment.DeviceManager.EnsureBotIsPresent();

                if (this.firstLoad)
                {
                    // Copies the stored results into a new collection. Its CollectionChanged
                    // handler is attached after the copy, so the names are built in one step on
                    // the next line.
                    this.MappingResults = new ObservableCollection<MapResult>(this.storingAndRestoringData.MappingResults);
                    this.MappingResults.CollectionChanged += MappingResults_CollectionChanged;
                    this.MappingResultsNames = new ObservableCollection<string>(MappingResults.Select(x => x.NameOfMapFile));
                    if (this.MappingResults.Count > 0) this.IsComboBoxEnabled = true;

                    // Subscribed only once, together with the collections, so a reload appends to
                    // the same MappingResults instance.
                    this.storingAndRestoringData.MappingResultsRefill += this.MappingResultsReloaded;
                    this.firstLoad = false;
                }


                if (this.IsMappingFileLoaded)
                {
                    Draw();
                }

            }
            catch (Exception ex)
            {
                this.logger.Error("Error while executing ¨PerformOnLoad¨", ex);
                Application.Current.Dispatcher.Invoke(() => { CustomMessageBox.Show("Error while loading tool", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK"); });
                ErrorMessage = "Error while loading tool";
            }
        }

        /// <summary>
        /// Leaves existing entries in place and adds each reloaded item on the UI thread. Each Add
        /// also adds the item's name through CollectionChanged. An empty list only disables the
        /// combo box.
        /// </summary>
        public void MappingResultsReloaded(IList<MapResult> items)
        {
            if (items.Count == 0) { IsComboBoxEnabled = false; return; };
            this.IsComboBoxEnabled = true;

            foreach (MapResult item in items)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.MappingResults.Add(item);
                });
            }
        }

        /// <summary>
        /// Removes the preview. Any failure is reported the same way as the other tool actions:
        /// dialog, log entry and ErrorMessage.
        /// </summary>
        public void PerformOnClose()
        {
            try
            {
                this.RemovePreview();
            }
            catch (Exception ex)
            {
                logger.Error("Error while executing ¨PerformOnClose¨", ex);
                Application.Current.Dispatcher.Invoke(() => { CustomMessageBox.Show("Error while closing tool", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK"); });
                ErrorMessage = "Error while closing tool";
            }
        }

        /// <summary>
        /// Uses the null-conditional operator because the event can fire before the first
        /// PerformOnLoad has created the collections.
        /// </summary>
        private void Mapping_RemoveMapResults()
        {
            MappingResults?.Clear();
            MappingResultsNames?.Clear();
        }
        private bool firstLoad = true;

        /// <summary>
        /// A new substrate coordinate system invalidates the previewed map. The preview is removed,
        /// the structures are emptied and the loaded flag is cleared, while the new angle and
        /// center are kept for the next LoadMap.
        /// </summary>
        private void Worktable_SubstrateCoordinatesAreSet(Vector2D offset, Angle angle)
        {
            this.IsLoadingMapEnabled = true;
            this.RemovePreview();
            this.rotationAngleStageControl = angle;

            this.printStructures = new List<Actions.Print3D.PrintStructure>();
            this.IsMappingFileLoaded = false;

            this.centerSubstrateCoordinateSystem = offset;
        }

        private void MultiUsedFunctions_ArePrintingAndMappingEnabled(bool obj)
        {
            this.AreMappingToolButtonsEnabled = !obj;
        }

        /// <summary>
        /// The null check runs on the calling thread. The actual removal and the reset of
        /// scaledContent run on the UI thread, which owns the preview control.
        /// </summary>
        public void RemovePreview()
        {
            if (this.scaledContent == null)
            {
                return;
            }

             Application.Current.Dispatcher.Invoke(() =>
             {
                 this.previewTool.RemoveContent(this.scaledContent);
                 this.scaledContent = null;
             });
        }


        /// <summary>
        /// Rotates (x, y) counterclockwise about offset, in micrometres. At 90° with offset (10,
        /// 0), the point (110, 0) is shifted to (100, 0), rotated to (0, 100), and shifted back to
        /// (10, 100).
        /// </summary>
        private Tuple<double, double> RotateCounterClockwise(double x, double y, Vector2D offset, Angle angle)
        {
            double rad = angle.ToRadians();

            double cosTheta = Math.Cos(rad);
            double sinTheta = Math.Sin(rad);
            double xTranslated = x - offset.X.ToMicrometer();
            double yTranslated = y - offset.Y.ToMicrometer();
            double xRotated = xTranslated * cosTheta - yTranslated * sinTheta;
            double yRotated = xTranslated * sinTheta + yTranslated * cosTheta;
            xRotated += offset.X.ToMicrometer();
            yRotated += offset.Y.ToMicrometer();
            return new Tuple<double, double>(xRotated, yRotated);
        }

        //In clockwise direction
        private Vector2D RotateClockwise(double x, double y, Vector2D offset, Angle angle)
        {
            double rad = angle.ToRadians();

            double cosTheta = Math.Cos(rad);
            double sinTheta = Math.Sin(rad);

            double xTranslated = x - offset.X.ToMicrometer();
            double yTranslated = y - offset.Y.ToMicrometer();

            double xRotated = xTranslated * cosTheta + yTranslated * sinTheta;
            double yRotated = -xTranslated * sinTheta + yTranslated * cosTheta;

            xRotated += offset.X.ToMicrometer();
            yRotated += offset.Y.ToMicrometer();

            return new Vector2D(Length.FromMicrometer(xRotated), Length.FromMicrometer(yRotated));
        }

        /// <summary>
        /// Same math as RotateCounterClockwise, but returns a Vector2D of micrometre lengths
        /// instead of a tuple.
        /// </summary>
        private Vector2D RotateCounterclockwise(double x, double y, Vector2D offset, Angle angle)
        {
            double rad = angle.ToRadians();

            double cosTheta = Math.Cos(rad);
            double sinTheta = Math.Sin(rad);

            double xTranslated = x - offset.X.ToMicrometer();
            double yTranslated = y - offset.Y.ToMicrometer();

            double xRotated = xTranslated * cosTheta - yTranslated * sinTheta;
            double yRotated = xTranslated * sinTheta + yTranslated * cosTheta;

            xRotated += offset.X.ToMicrometer();
            yRotated += offset.Y.ToMicrometer();

            return new Vector2D(Length.FromMicrometer(xRotated), Length.FromMicrometer(yRotated));
        }

        /// <summary>
        /// Builds the mapping jobs from a user-chosen XML file. It reads the target point and the
        /// line sizes, generates evenly spaced points centered on zero for each line, and places
        /// both lines at the target point converted to stage coordinates and rotated about the
        /// substrate center. Each line is written to a temporary CSV, wrapped in a job, checked
        /// against the sample area, and added to OrientedPrintJobs. The method ends by drawing the
        /// preview.
        /// </summary>
        private void LoadMap()
        {
            try
            {
                ErrorMessage = "";
                // A WinForms file dialog that only accepts existing files and offers XML filters
                // plus an all-files option.
                var fileDialog = new OpenFileDialog
                {
                    DefaultExt = "",

                    Filter = "3D Info (*.xml;)|*.xml;" +
                             "|(*.xml)|*.xml|" +
                             "All files (*.*)|*.*",
                    Multiselect = false,
                    CheckFileExists = true
                };

                if (this.scaledContent != null)
                {
                    this.RemovePreview();
                }

                // Starting from the extreme values means the first comparisons in DrawGridPanel
                // replace all four bounds.
                MinX = Length.MAX_VALUE;
                MinY = Length.MAX_VALUE;
                MaxX = Length.MIN_VALUE;
                MaxY = Length.MIN_VALUE;

                Actions.Print3D.PrintStructure actionStructure, actionStructureTwo;
                List<Actions.Print3D.MoveInstruction> Horizontal = new List<Actions.Print3D.MoveInstruction>();
                List<Actions.Print3D.MoveInstruction> Vertical = new List<Actions.Print3D.MoveInstruction>();
                float minX = float.MaxValue;
                float minY = float.MaxValue;

                // The old jobs are dropped before the dialog opens, so cancelling the dialog
                // leaves no map loaded.
                this.OrientedPrintJobs = new List<JobAndOrientation>();
                this.IsMappingFileLoaded = false;
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    float pointX = 0;
                    float pointY = 0;
                    float horizontalLength = 0;
                    int horizontalPoints = 0;
                    float verticalLength = 0;
                    int verticalPoints = 0;

                    // Descendants searches the whole tree, so TargetPoint and line elements count
                    // at any nesting depth.
                    XDocument doc = XDocument.Load(fileDialog.FileName);
                    var points = from c in doc.Root.Descendants("TargetPoint")
                                 select c;

                    var vertLines = from c in doc.Root.Descendants("VerticalLine")
                                    select c;
                    var horLines = from c in doc.Root.Descendants("HorizontalLine")
                                   select c;

                    // Each pass overwrites the values, so after the loop pointX/pointY hold the
                    // last TargetPoint, and the line lengths and counts hold the last VerticalLine
                    // and HorizontalLine in the file. Numbers are read with a point as the decimal
                    // separator whatever the culture. A missing attribute throws, which the outer
                    // catch reports as "Error loading map".
                    foreach (XElement point in points)
                    {
                        pointX = float.Parse(point.Attribute("X").Value, CultureInfo.InvariantCulture);
                        pointY = float.Parse(point.Attribute("Y").Value, CultureInfo.InvariantCulture);
                        // The vertical values are reset for each target point and the horizontal
                        // ones are not. If there is no TargetPoint at all, neither line loop runs,
                        // both counts stay 0, and no job is built.
                        verticalLength = 0;
                        verticalPoints = 0;
                        foreach (var vert in vertLines)
                        {
                            verticalLength = float.Parse(vert.Attribute("Length").Value, CultureInfo.InvariantCulture);
                            verticalPoints = int.Parse(vert.Attribute("NumberOfPoints").Value);
                        }

                        foreach (var horz in horLines)
                        {
                            horizontalLength = float.Parse(horz.Attribute("Length").Value, CultureInfo.InvariantCulture);
                            horizontalPoints = int.Parse(horz.Attribute("NumberOfPoints").Value);
                        }

                    }
                    // If the file has no TargetPoint, the target stays at (0, 0) from the initial
                    // point values.
                    minX = pointX;
                    minY = pointY;

                    // A line becomes NumberOfPoints points spread across Length and centered on
                    // zero. For example, a length of 100 with 5 points gives a spacing of 25 and X
                    // values of -50, -25, 0, 25 and 50. Fewer than 2 points gives no horizontal
                    // job.
                    if (horizontalPoints >= 2)
                    {
                        horizontalPoints--;
                        float distHorizontal = horizontalLength / horizontalPoints;
                        for (int i = 0; i <= horizontalPoints; i++)
                        {
                            Horizontal.Add(
                                new Actions.Print3D.MoveInstruction(
                                -horizontalLength / 2 + (distHorizontal * i),
                                0,
                                MapHeight.ToMicrometer(),
                                -25,
                                Actions.Print3D.Logging.VoxelDetection.VoxelWasNotDetectedYet,
                                0,
                                false));
                        }
                    }

                    // Built the same way along Y. A length of 60 with 3 points gives Y values of
                    // -30, 0 and 30.
                    if (verticalPoints >= 2)
                    {
                        verticalPoints--;
                        float distVertical = verticalLength / verticalPoints;
                        for (int i = 0; i <= verticalPoints; i++)
                        {
                            Vertical.Add(
                                new Actions.Print3D.MoveInstruction(
                                0,
                                -verticalLength / 2 + (distVertical * i),
                                MapHeight.ToMicrometer(),
                                -25,
                                Actions.Print3D.Logging.VoxelDetection.VoxelWasNotDetectedYet,
                                0,
                                false));
                        }
                    }


                    Actions.Print3D.PrintStructureFileWriter writer = new Actions.Print3D.PrintStructureFileWriter(this.worktable.StageCoordinates);


                    // The file's point is taken as substrate coordinates and converted to stage
                    // coordinates. That stage position also becomes the initial plot selection.
                    Pos2D goalPos = new Pos2D(Length.FromMicrometer(minX), Length.FromMicrometer(minY), this.worktable.SubstrateCoordinates);
                    Pos2D StartPos2D = goalPos.To(this.worktable.StageCoordinates);

                    this.XAxisSelection = StartPos2D.X.ToMicrometer();
                    this.YAxisSelection = StartPos2D.Y.ToMicrometer();
                    double beginX = StartPos2D.X.ToMicrometer();
                    double beginY = StartPos2D.Y.ToMicrometer();

                    // The stage start is then rotated counterclockwise about the substrate center
                    // by the current angle. The result is the shared start position of both line
                    // structures.
                    Tuple<double, double> rotatedOvers = RotateCounterClockwise(beginX, beginY, this.centerSubstrateCoordinateSystem, this.rotationAngleStageControl);
                    Pos2D pos2D = new Pos2D(Length.FromMicrometer(rotatedOvers.Item1), Length.FromMicrometer(rotatedOvers.Item2), this.worktable.StageCoordinates);

                    if (Horizontal.Count > 0)
                    {
                        actionStructure = new Actions.Print3D.PrintStructure(pos2D, Horizontal, new Dictionary<string, string>());

                        // The structure goes through a CSV file in the data manager's temporary
                        // directory, and the job is built from that file with a
                        // PrintStructureFileReader.
                        tempPathHorizontal = Path.Combine(dataManager.GetTmpDir().ToString(), "mapfilehorizontal.csv");

                        writer.Write(actionStructure, tempPathHorizontal, Actions.Print3D.ProcessTypeEnum.MappingProcess);

                        // In development mode the job is a PrintJob that also knows the substrate
                        // map export directory. Otherwise it is a TempPrintJob.
                        if (this.developmentModeActive)
                        {
                            this.PrintJobHorizontal = new Actions.Print3D.PrintJob(tempPathHorizontal, settingsHandler.SystemSettings.SubstrateMapsExportDirectory, new Actions.Print3D.PrintStructureFileReader(this.worktable), Actions.Print3D.ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
                        }
                        else
                        {
                            this.PrintJobHorizontal = new Actions.Print3D.TempPrintJob(tempPathHorizontal, new Actions.Print3D.PrintStructureFileReader(this.worktable), Actions.Print3D.ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
                        }
                        // Applies a zero offset with the current angle about pos2D to the job's
                        // coordinates.
                        PrintJobHorizontal.UpdateTransformation(new Vector2D(Length.Zero, Length.Zero), this.rotationAngleStageControl, pos2D);

                        // True only when every point, offset from the job's start, lies inside the
                        // worktable's sample area. A single point outside throws, and the catch
                        // below reports "Error loading map".
                        var outside = this.PrintJobHorizontal.GetMoveInstructions().All(p => this.worktable.IsStagePosInSampleArea(new Pos2D(this.PrintJobHorizontal.PrintStructure.StartPos2D.X + Length.FromMicrometer(p.X), this.PrintJobHorizontal.PrintStructure.StartPos2D.Y + Length.FromMicrometer(p.Y), this.worktable.StageCoordinates)));
                        if (!outside)
                        {
                            throw new Exception("The loaded mapping points are not in the sample area");
                        }

                        JobAndOrientation jandO = new JobAndOrientation();
                        jandO.Orientation = Orientation.Horizontal;
                        jandO.Job = this.PrintJobHorizontal;

                        this.OrientedPrintJobs.Add(jandO);
                    }
                    if (Vertical.Count > 0)
                    {
                        actionStructureTwo = new Actions.Print3D.PrintStructure(pos2D, Vertical, new Dictionary<string, string>());
                        tempPathVertical = Path.Combine(dataManager.GetTmpDir().ToString(), "mapfilevertical.csv");

                        writer.Write(actionStructureTwo, tempPathVertical, Actions.Print3D.ProcessTypeEnum.MappingProcess);
                        if (this.developmentModeActive)
                        {
                            this.PrintJobVertical = new Actions.Print3D.PrintJob(tempPathVertical, settingsHandler.SystemSettings.SubstrateMapsExportDirectory, new Actions.Print3D.PrintStructureFileReader(this.worktable), Actions.Print3D.ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
                        }
                        else
                        {
                            this.PrintJobVertical = new Actions.Print3D.TempPrintJob(tempPathVertical, new Actions.Print3D.PrintStructureFileReader(this.worktable), Actions.Print3D.ProcessTypeEnum.MappingProcess, worktable.StageCoordinates);
                        }
                        PrintJobVertical.UpdateTransformation(new Vector2D(Length.Zero, Length.Zero), this.rotationAngleStageControl, pos2D);

                        var outside = this.PrintJobVertical.GetMoveInstructions().All(p => this.worktable.IsStagePosInSampleArea(new Pos2D(this.PrintJobVertical.PrintStructure.StartPos2D.X + Length.FromMicrometer(p.X), this.PrintJobVertical.PrintStructure.StartPos2D.Y + Length.FromMicrometer(p.Y), this.worktable.StageCoordinates)));
                        if (!outside)
                        {
                            throw new Exception("The loaded mapping points are not in the sample area");
                        }

                        JobAndOrientation jandO = new JobAndOrientation();
                        jandO.Orientation = Orientation.Vertical;
                        jandO.Job = this.PrintJobVertical;

                        this.OrientedPrintJobs.Add(jandO);

                    }

                    // The preview is drawn before the target position is stored and the loaded
                    // flag is set, so an exception while drawing leaves both unchanged.
                    this.Draw();
                    this.TargetPositionOfPrintFile = new Vector2D(Length.FromMicrometer(minX), Length.FromMicrometer(minY));

                    this.IsMappingFileLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() => { CustomMessageBox.Show("Error loading map", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK"); });
                ErrorMessage = "Error loading map";
                logger.Error(ex);
                this.IsMappingFileLoaded = false;
            }
            finally
            {
                // Runs on every exit path, including a cancelled dialog. Nulling the paths
                // prevents a later call from deleting the same files again.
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
        /// Collects the jobs' structures, builds a new scaler with the dots, sizes its canvas from
        /// the bounding box via GetStartPos, and adds it to the shared preview tool. It also
        /// subscribes to display changes so the dots are redrawn. With no jobs it changes nothing.
        /// </summary>
        private void Draw()
        {
            this.printStructures = new List<Actions.Print3D.PrintStructure>();
            if (this.OrientedPrintJobs.Count > 0)
            {
                foreach (var oriPrintJob in this.OrientedPrintJobs)
                {
                    this.printStructures.Add(oriPrintJob.Job.PrintStructure);
                }

                this.previewTool = this.environment.ToolPool.GetTool<ScaledPreviewTool>();
                this.gridPreviewControl = new ContentScaler
                {
                    Scaling = new ContentScalerVM(this.environment.EnvironmentModel.DisplayManager, true)
                };

                this.DrawGridPanel(this.gridPreviewControl, this.printStructures, this.environment.EnvironmentModel.DisplayManager);
                var firstStructure = this.printStructures.First();
                // DrawGridPanel has to run first because it widens MinX and MinY, and this call
                // uses them.
                var canvasSize = firstStructure.GetStartPos(new Vector2D(this.MinX, this.MinY), firstStructure.StartPos2D, Angle.FromDegrees(0));
                this.scaledContent = this.previewTool.AddContent(this.gridPreviewControl, canvasSize, new Vector2D(Length.FromMicrometer(0), this.gridPreviewControl.DesiredHeight));
                this.environment.EnvironmentModel.DisplayManager.PropertyChanged += this.OnGridRelevantParameterChanged;

                this.previewTool.Show();
            
            }
        }

        /// <summary>
        /// Any property change on the display manager redraws every dot into the current scaler, on
        /// the UI thread.
        /// </summary>
        private void OnGridRelevantParameterChanged(object sender, PropertyChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.DrawGridPanel(this.gridPreviewControl, this.printStructures, this.environment.EnvironmentModel.DisplayManager);
            });

        }

        /// <summary>
        /// Places one dot per move instruction on a new canvas, offset by the bounding box minimum
        /// so the lowest point lands at the canvas edge. It then sizes the scaler to the box, but
        /// never smaller than one dot radius. With no structures it returns before touching the
        /// scaler.
        /// </summary>
        private void DrawGridPanel(ContentScaler scaler, IList<Actions.Print3D.PrintStructure> printStructures, DisplayManager displayManager)
        {
            if (printStructures.Count == 0)
            {
                return;
            }
            else
            {
                // The default dot radius is used both as a minimum size in micrometres and as a
                // pixel offset that centers each dot.
                double to = (double)PreviewDot.RadiusProperty.DefaultMetadata.DefaultValue;
                Length desiredWidth = Length.FromMicrometer(to);
                Length desiredHeight = Length.FromMicrometer(to);

                foreach (var printStructure in printStructures)
                {
                    var instructs = printStructure.GetMoveInstructions(this.rotationAngleStageControl);
                    if (instructs.Count > 0)
                    {
                        // Despite the names, maxy holds the largest X and maxx the largest Y,
                        // while miny holds the smallest X and minyy the smallest Y. The checks
                        // below use them in that sense.
                        var maxy = Length.FromMicrometer(instructs.Max(m => m.X));
                        var maxx = Length.FromMicrometer(instructs.Max(m => m.Y));
                        var miny = Length.FromMicrometer(instructs.Min(m => m.X));
                        var minyy = Length.FromMicrometer(instructs.Min(m => m.Y));
                        if (miny < this.MinX)
                            this.MinX = miny;
                        if (minyy < this.MinY)
                            this.MinY = minyy;
                        if (maxy > this.MaxX)
                            this.MaxX = maxy;
                        if (maxx > this.MaxY)
                            this.MaxY = maxx;
                    }
                }

                // desiredWidth ends up as the Y span and desiredHeight as the X span, and the two
                // are assigned swapped at the end. X values from -50 to 50 therefore give a
                // DesiredWidth of 100 µm.
                if (desiredWidth < this.MaxY - this.MinY)
                {
                    desiredWidth = this.MaxY - this.MinY;
                }

                if (desiredHeight < this.MaxX - this.MinX)
                {
                    desiredHeight = this.MaxX - this.MinX;
                }

                var scales = (Brush)Application.Current.Resources["ExaSelectedItem"];
                Canvas panel = new Canvas()
                {
                    IsHitTestVisible = false
                };
                foreach (var printstructure in printStructures)
                {
                    // This dot is replaced inside the loop before it is used. Only the dots
                    // created per instruction are added to the panel.
                    PreviewDot dot = new PreviewDot
                    {
                        Fill = scales,
                        Center = new System.Windows.Point(to, to)
                    };
                    foreach (var instructs in printstructure.GetMoveInstructions(this.rotationAngleStageControl))
                    {
                        dot = new PreviewDot
                        {
                            Fill = scales,
                            Center = new System.Windows.Point(to, to)
                        };
                        // Left comes from the X distance to MinX and Bottom from the Y distance to
                        // MinY, so Y grows upward. Subtracting the radius centers the dot: a point
                        // at MinX gets a left of minus one radius.
                        Canvas.SetLeft(dot, displayManager.DistanceToPxWidth(-this.MinX + Length.FromMicrometer(instructs.X)) - to);
                        Canvas.SetBottom(dot, displayManager.DistanceToPxHeight(-this.MinY + Length.FromMicrometer(instructs.Y)) - to);
                        panel.Children.Add(dot);
                    }
                }
                // The scaler's width follows the X span and its height follows the Y span.
                scaler.Content = panel;
                scaler.DesiredWidth = desiredHeight;
                scaler.DesiredHeight = desiredWidth;
            }
        }

        /// <summary>
        /// Sends the first job, which is the horizontal one when both exist, to the shared command
        /// that moves to travel height and the job's start position.
        /// </summary>
        private void GoToMap()
        {
            try
            {
                ErrorMessage = "";
            
                if (this.OrientedPrintJobs.Count > 0)
                {
                    this.multiUsedFunctions.MoveToTravelHeightAndStartPosCmd.Execute(OrientedPrintJobs[0].Job);
                }
                else
                {
                    this.ErrorMessage = "Map is not loaded";
                }
            }
            catch (Exception ex)
            {
               
                Application.Current.Dispatcher.Invoke(() => { CustomMessageBox.Show("Error when moving to map start position", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK"); });
                ErrorMessage = "Error when moving to map start position";
                this.logger.Error("Error when moving to map start position", ex);
            }
        }

        /// <summary>
        /// LoadJsonFromFile fills json through the ref argument and returns the dialog result. OK
        /// deserializes the text and applies it, Cancel does nothing, and any other result is
        /// treated as a failure.
        /// </summary>
        protected void LoadParameters()
        {
            try
            {
                ErrorMessage = "";
                string json = "";
                if (this.SaveAndLoadParameters == null)
                {
                    this.SaveAndLoadParameters = new SaveAndLoadJson(settingsHandler.InstrumentSettings.LocationsInFileSystemSettings);
                }

                var dialogResult = this.SaveAndLoadParameters.LoadJsonFromFile(ref json);
                if (dialogResult == DialogResult.OK)
                {
                    // Any Json.NET exception thrown here lands in the catch below and is shown as
                    // a parameter loading error.
                    MappingParametersModel model = JsonConvert.DeserializeObject<MappingParametersModel>(json);

                    this.SetParameters(model);
                }
                else if (dialogResult == DialogResult.Cancel)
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
                this.ErrorMessage = "Error when loading printing parameters";
                this.logger.Error("Error when loading printing parameters", e);
                Application.Current.Dispatcher.Invoke(() => { CustomMessageBox.Show("Error when loading printing parameters", e.StackTrace, e.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, string.Empty); });
            }
        }
        /// <summary>
        /// Converts the JSON numbers into typed values: distances and speed in micrometres, wait
        /// time in seconds and timeout in minutes. Only ApproachDetectionThreshold is checked with
        /// HasValue; the others are read through .Value unconditionally. Fields are assigned in
        /// order, so an exception part-way keeps the earlier ones.
        /// </summary>
        private void SetParameters(MappingParametersModel model)
        {
            if (model.ApproachDetectionThreshold.HasValue)
            {
                this.ApproachDetectionThreshold= new Deflection(model.ApproachDetectionThreshold.Value, false);
            }
            this.InitialApproachSpeed= Velocity.FromDistance(Length.FromMicrometer(model.InitialApproachSpeed.Value));
            this.InitialRetractDistance= Length.FromMicrometer(model.InitialRetractDistance.Value);
            this.PrintRetractDistance = Length.FromMicrometer(model.PrintRetractDistance.Value);
            this.SafetyRetractDistance = Length.FromMicrometer(model.SafetyRetractDistance.Value);

            this.DetectionWindowStandard =model.DetectionWindowStandardSize.Value;
            this.DetectionWindowStandardIdle =model.DetectionWindowStandardIdleSize.Value;
            this.WaitTimeBeforeApproach =Time.FromSeconds(model.WaitTimeBeforeApproach.Value);
            this.VoxelRetractHeight = Length.FromMicrometer(model.VoxelRetractHeight.Value);

            this.ThresholdStandard= new Deflection(model.DetectionThresholdStandard.Value, false);
            this.ThresholdStandardIdle= new Deflection(model.DetectionThresholdStandardIdle.Value, false);

            this.ThresholdSensitive = new Deflection(model.DetectionThresholdSensitive.Value, false);

            this.ThresholdSensitiveMax = new Deflection(model.DetectionThresholdSensitiveMax.Value, false);

            this.ThresholdSensitiveMin = new Deflection(model.DetectionThresholdSensitiveMin.Value, false);

            this.timeoutDuration = Time.FromMinutes(model.TimeoutDuration.Value);

            this.TriggerEstimate = model.TriggerEstimate.Value;
            this.MuteAfterStageMotion = model.MuteAfterStageMotion.Value;

            // Takes effect on the next LoadMap, because the points of the current jobs already
            // carry their Z.
            this.MapHeight = Length.FromMicrometer(model.MapHeight.Value);
}

        /// <summary>
        /// Runs every loaded job on a background task and returns at once. For each job it creates
        /// the voxel detector and log files, copies the current parameters onto the job, runs it to
        /// completion, plots the results and retracts. After the last job it stores one result
        /// named by the current time. The finally block re-enables editing and clears the
        /// in-progress state whether the run succeeds or fails.
        /// </summary>
        private void Map()
        {
            ClearPlotX?.Invoke();
            ClearPlotY?.Invoke();
            // Both lists start empty, so an orientation without a job, or without results, is
            // stored as an empty list.
            IList<Actions.Print3D.MoveInstruction> mappingResultsHorizontal = new List<Actions.Print3D.MoveInstruction>();
            IList<Actions.Print3D.MoveInstruction> mappingResultsVertical = new List<Actions.Print3D.MoveInstruction>();

            Task.Run(() =>
            {
                try
                {
                    this.substrateNameClass.SubstrateEditingEnabled = false;
                    this.environment.EnableDisableDropdowns(false);

                    // The in-progress signal disables this tool's buttons through the handler
                    // subscribed in the constructor.
                    this.multiUsedFunctions.IsMappingOrPrintingInProgress.Invoke(true);
                    this.ErrorMessage = "";

                    string nameOfMapFile;

                    foreach (var job in this.OrientedPrintJobs)
                    {

                        string Export = this.settingsHandler.SystemSettings.SubstrateMapsExportDirectory;
                        string Temp = this.dataManager.GetTmpDir().FullName;

                        // Sized with the bot's sampling frequency and the job's number of move
                        // instructions.
                        VoxelDetector voxelDetection = new VoxelDetector(Bot.ScriptingSamplingFrequency, job.Job.GetMoveInstructions().Count);
                        DateTime DateTimeNow = DateTime.Now;
                        this.VisibilityOfProgress = Visibility.Visible;

                        // The name is the substrate name plus "_mapdata.csv", timestamped when
                        // UseTimestampInFileName is set. Files are written under the export and
                        // temporary directories.
                        this.mappingLogFile = new MappingLogFile(Export, Temp, MappingLogFile.GenerateFileName(DateTimeNow, this.SubstrateName + "_mapdata.csv", this.UseTimestampInFileName), job.Job.GetMoveInstructions(), job.Job.GetStartPos(), job.Job.PrintStructure.HashtagParameters);

                        // All three log files share DateTimeNow, so the names of one run's files
                        // match.
                        List<PrintLogFile> printLogFiles = new List<PrintLogFile>
                        {
                            this.mappingLogFile,
                            new PropertiesLogFile(Export, Temp, PropertiesLogFile.GetLogFileName(DateTimeNow, this.SubstrateName + "_map")),
                            new DeflectionLogFile(Export, Temp, DeflectionLogFile.GetLogFileName(DateTimeNow, this.SubstrateName + "_map"), this.developmentModeActive)
                        };
                        PrintLogger printLog = new PrintLogger(voxelDetection, job.Job.GetMoveInstructions().Count, printLogFiles, DateTimeNow);
                        Pos3D startPos = this.Bot.GetCurrentStagePos();
                        startPos.ToXY();

                        // Z mode is set for the run, and the finally block switches it off again.
                        this.Bot.SetBuffer5Mode(Buffer5Mode.Z);
                        // A timeout on the main duration cancels the run through Cancel, while the
                        // tip breathing timeout only returns.
                        job.Job.UpdateTimeoutConfiguration(this.timeoutDuration, new Actions.Print3D.TimeOutAction(() => this.Cancel(), "", "", false), this.tipBreathingTimeoutDuration, new Actions.Print3D.TimeOutAction(() => { return; }, "", "", false));

                        // Statistics are reset for each job, so the display shows only the current
                        // orientation.
                        this.AverageVoxelTime = 0;
                        this.AveragePrintSpeedLast10Voxels = 0;
                        this.AverageVoxelTimeLast10Voxels = 0;
                        this.LastNVoxelTime = 0;
                        this.LastNVoxels = 0;
                        // Copying the parameters here means values loaded with LoadParameters
                        // apply to the next run without reloading the map.
                        job.Job.ApproachDetectionThreshold = this.ApproachDetectionThreshold;
                        job.Job.InitialApproachSpeed = this.InitialApproachSpeed;
                        job.Job.InitialRetractDistance = this.InitialRetractDistance;
                        job.Job.PrintRetractDistance = this.PrintRetractDistance;
                        job.Job.DetectionWindowStandard = this.DetectionWindowStandard;
                        job.Job.DetectionWindowStandardIdle = this.DetectionWindowStandardIdle;
                        job.Job.WaitTimeBeforeApproach = this.WaitTimeBeforeApproach;
                        job.Job.VoxelRetractHeight = this.VoxelRetractHeight;
                        job.Job.ThresholdStandard = this.ThresholdStandard;
                        job.Job.ThresholdStandardIdle = this.ThresholdStandardIdle;
                        job.Job.ThresholdSensitive = this.ThresholdSensitive;
                        job.Job.ThresholdSensitiveMax = this.ThresholdSensitiveMax;
                        job.Job.ThresholdSensitiveMin = this.ThresholdSensitiveMin;
                        job.Job.TriggerEstimate = this.TriggerEstimate;
                        job.Job.MuteAfterStageMotion = this.MuteAfterStageMotion;

                        if (job.Orientation == Orientation.Horizontal)
                        {
                            this.OrientationOfPointsDescription = "Processing of horizontally oriented points:";
                        }
                        else
                        {
                            this.OrientationOfPointsDescription = "Processing of vertically oriented points:";
                        }

                        try
                        {
                            job.Job.PrintStructure.HashtagParameters["Substrate"] = this.SubstrateName;
                            // Wait blocks this worker thread until the job finishes. Progress
                            // reports arrive through UpdateProgress while it waits.
                            this.PrintManager.PrintAsync(job.Job, printLog, (progress) => this.UpdateProgress(progress), Telvanex.Actions.Print3D.ProcessTypeEnum.MappingProcess).Wait();
                        }
                        catch (AggregateException ex) when (ex.InnerException != null)
                        {
                            // Unwraps the AggregateException that Wait produces, so the outer
                            // catch logs and shows the job's own exception.
                            throw ex.InnerException;
                        }

                        // Jobs that produced no results are neither plotted nor stored. The
                        // orientation decides which plot and which list receive them.
                        if (this.mappingLogFile.MappingResults.Count > 0)
                        {
                            this.DrawPlots(this.mappingLogFile.MappingResults, this.mappingLogFile.approachPos.ToVector2D(), job.Orientation);
                            if (job.Orientation == Orientation.Horizontal)
                            {
                                mappingResultsHorizontal = this.mappingLogFile.MappingResults;
                            }
                            else if (job.Orientation == Orientation.Vertical)
                            {
                                mappingResultsVertical = this.mappingLogFile.MappingResults;
                            }
                        }

                        BotChauffeur.AddSafetyRetractDistanceToCurrentZ(this.Bot, this.SafetyRetractDistance);

                    }
                    // The result name is the local time as year-month-day_hour-minute-second,
                    // formatted with the invariant culture.
                    nameOfMapFile = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) ?? "";

                    // mappingLogFile is whatever the most recent job left in the field, so the
                    // stored approach position is that of the last job run, the vertical one when
                    // both exist.
                    this.storingAndRestoringData.StoreMappingResult(nameOfMapFile, mappingResultsHorizontal, mappingResultsVertical, this.TargetPositionOfPrintFile, this.mappingLogFile.approachPos.ToVector2D());
                    MapResult mapResult = new MapResult(nameOfMapFile, mappingResultsHorizontal, mappingResultsVertical, this.TargetPositionOfPrintFile, this.mappingLogFile.approachPos.ToVector2D());
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The collection belongs to the UI thread. Adding here also adds the name
                        // to the combo box through CollectionChanged.
                        this.MappingResults.Add(mapResult);
                    });

                    this.SelectedMapResult = mapResult.NameOfMapFile;
                }
                catch (Exception e)
                {
                    // Any failure stops the remaining jobs and stores no result.
                    this.ErrorMessage = "Error during mapping";
                    this.logger.Error("Error during mapping", e);

                    Application.Current.Dispatcher.Invoke(() => { CustomMessageBox.Show("Warning", e.StackTrace, e.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, string.Empty); });

                }

                finally
                {
                    this.substrateNameClass.SubstrateEditingEnabled = true;
                    this.environment.EnableDisableDropdowns(true);
                    this.Bot.SetBuffer5Mode(Buffer5Mode.Off);
                    this.VisibilityOfProgress = Visibility.Collapsed;
                    // Clearing the signal re-enables this tool's buttons.
                    this.multiUsedFunctions.IsMappingOrPrintingInProgress(false);

                }
            });
        }

        public string SelectedMapResult
        {
            get => this.selectedMapResult;
            set
            {
                this.selectedMapResult = value;
                NotifyPropertyChanged(nameof(this.SelectedMapResult));
            }
        }

        /// <summary>
        /// Redraws both plots of a stored result, passing the same start position to each.
        /// </summary>
        public void RedrawOldPlots(IList<Actions.Print3D.MoveInstruction> horizontalMoveInstructions, IList<Actions.Print3D.MoveInstruction> verticalMoveInstructions, Vector2D startPos2D)
        {
            this.DrawPlotX.Invoke(horizontalMoveInstructions, startPos2D);
            this.DrawPlotY.Invoke(verticalMoveInstructions, startPos2D);
        }

        /// <summary>
        /// Sends one job's results to the plot for its orientation.
        /// </summary>
        private void DrawPlots(IList<Actions.Print3D.MoveInstruction> moveInstructions, Vector2D pos2D, Orientation orientation)
        {
            if (orientation == Orientation.Horizontal)
            {
                this.DrawPlotX.Invoke(moveInstructions, pos2D);
            }
            else if (orientation == Orientation.Vertical)
            {
                this.DrawPlotY.Invoke(moveInstructions, pos2D);
            }
        }

        

        /// <summary>
        /// LastNVoxels takes the latest progress value. The speed is the Z gain over the last ten
        /// voxels divided by LastTenVoxelsPrintDuration in seconds, or 0 when that gain is 0. The
        /// ten-voxel time stays 0 until more than ten points are processed. The state text has the
        /// form "(processed/count): position".
        /// </summary>
        protected void UpdateProgress(Actions.Print3D.PrintProgress progress)
        {
            LastNVoxels = progress.LatestProgress;
            this.AveragePrintSpeedLast10Voxels =  progress.CurrentMoveInstruction.ZHeightFromLast10Voxels != 0 ? (float)(progress.CurrentMoveInstruction.ZHeightFromLast10Voxels / LastTenVoxelsPrintDuration.ToSeconds()): 0;
            this.AverageVoxelTimeLast10Voxels = progress.Processed > 10 ? LastTenVoxelsPrintDuration.ToMilliseconds() / 10.0 : 0;

            this.CurrentState = $"({progress.Processed}/{progress.Count}): {progress.CurrentMoveInstruction.ToVector3D()}";
        }

        /// <summary>
        /// Reacts only to State changes; all other print manager properties are ignored here.
        /// </summary>
        private void PrintManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PrintManager.State))
            {
                this.SetCurrentState(this.PrintManager.State);
            }
        }

        /// <summary>
        /// Translates the print manager state into display text. Printing leaves the text to
        /// UpdateProgress, and AbortedDuringPrinting appends " Aborted" to the last progress text,
        /// for example "(5/20): ... Aborted". A state missing from the switch throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void SetCurrentState(Actions.Print3D.IPrintManager.PrintManagerState state)
        {
            switch (state)
            {
                case Actions.Print3D.IPrintManager.PrintManagerState.Waiting:
                    this.CurrentState = string.Empty;
                    break;
                case Actions.Print3D.IPrintManager.PrintManagerState.MovingToStartPosition:
                    this.CurrentState = "Moving to start position...";
                    break;
                case Actions.Print3D.IPrintManager.PrintManagerState.WaitingBeforeApproach:
                    this.CurrentState = "Waiting before approach...";
                    break;
                case Actions.Print3D.IPrintManager.PrintManagerState.Approaching:
                    this.CurrentState = "Approaching...";
                    break;
                case Actions.Print3D.IPrintManager.PrintManagerState.Printing:
                    break;
                case Actions.Print3D.IPrintManager.PrintManagerState.Aborted:
                    this.CurrentState = "Aborted";
                    break;
                case Actions.Print3D.IPrintManager.PrintManagerState.AbortedDuringPrinting:
                    this.CurrentState += " Aborted";
                    break;
                case Actions.Print3D.IPrintManager.PrintManagerState.CheckingForCollision:
                    this.CurrentState = " Collision check is in progress";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(state));
            }
        }

        /// <summary>
        /// Used by AbortCmd and by the timeout action in Map. It cancels only when the print
        /// manager is not Waiting and returns true in every case.
        /// </summary>
        public virtual bool Cancel()
        {
            if (this.PrintManager.State != Actions.Print3D.IPrintManager.PrintManagerState.Waiting)
            {
                this.PrintManager.Cancel();
            }

            return true;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A value type, so callers fill a local instance completely before adding it to
        /// OrientedPrintJobs.
        /// </summary>
        private struct JobAndOrientation
        {
            public Actions.Print3D.PrintJob Job;
            public Orientation Orientation;
        }

    }
}
