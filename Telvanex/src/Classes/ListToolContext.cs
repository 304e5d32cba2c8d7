/*
 * Backs a list view of processed print batch items and guides the offset calibration of the probe
 * and the top camera. Deleting items runs through a collision checker that this class and a shared
 * helper both use: a running check is cancelled and waited for, the items are removed, and the
 * check is then started again. After deleting, the worktable's record of the tallest printed
 * structure is recalculated from the remaining items. Each offset measurement follows the same
 * order of steps (prepare, start, then confirm or decline), and each step switches button states
 * and visibilities that the view binds to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Telvanex.Actions;
using Telvanex.Actions.Print3D;
using Telvanex.Base.Commands;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using log4net;


namespace Telvanex.Classes
{
    /// <summary>
    /// The view binds to these properties and commands. Most setters raise PropertyChanged every
    /// time they are set, even when the value has not changed.
    /// </summary>
    public class ListToolContext : INotifyPropertyChanged
    {

        #region Notifiers

        // Properties exist in different classes
        public ObservableCollection<BatchItem<PrintJobBase>> ProcessedBatchItems { get { return multiUsedFunctions.ProcessedBatchItems; } }// ListTool VM

        #endregion

        #region events

        // Implementation of INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Automatically implemented Functions

        /// <summary>
        /// Receives the view's current selection as a non-generic IEnumerable and removes every
        /// batch item whose job matches a selected item's job.
        /// </summary>
        public ICommand DeleteSelectedProcessedJobs { get; }
        public ICommand RemoveProcessedFileCmd { get; }
        /// <summary>
        /// Reads the current stage position, computes a new probe offset from it and shows the
        /// apply prompt. It does not write the offset yet.
        /// </summary>
        public ICommand StartProbeOffsetMeasurement { get; private set; }
        public ICommand StartTopCameraOffsetMeasurement { get; private set; }
        public ICommand PreviewErrorMessageCmd { get; protected set; }
        public ICommand ShowJSONParameters { get; protected set; }
        public ICommand Preview3DCmd { get; private set; }
        #endregion

        #region Functions in worktable

        // Normal function to measure the probe offset, since it requires a re-entrant function which is basically a BOT cmd-function
        // Move to probing position, as getting to this function requires to have clicked on the measure probe offset button.
        // Start the finale probing    
        public AfmCmd MeasureProbeOffsetCmd { get; private set; }
        /// <summary>
        /// The Measure commands are registered with the Bot in the constructor. The Cancel, Start,
        /// Confirm and Decline commands are not registered there.
        /// </summary>
        public AfmCmd MeasureTopCameraOffsetCmd { get; private set; }
        public AfmCmd CancelProbeOffsetMeasurementCmd { get; private set; }
        public AfmCmd CancelTopCameraOffsetMeasurementCmd { get; private set; }
        /// <summary>
        /// Confirming writes the measured offset to the worktable and to the bot settings, then
        /// re-enables the other measurement button.
        /// </summary>
        public ICommand ConfirmNewProbeOffsetCmd { get; private set; }
        public ICommand ConfirmNewTopCameraOffsetCmd { get; private set; }
        /// <summary>
        /// Both decline commands use the same handler, which hides both apply prompts and enables
        /// both measurement buttons.
        /// </summary>
        public ICommand DeclineNewProbeOffset { get; private set; }
        public ICommand DeclineNewTopCameraOffset { get; private set; }
        /// <summary>
        /// Taken from the shared helper, so this view and the other users of that helper share one
        /// command instance.
        /// </summary>
        public AfmCmd MoveToStartCmd { get; protected set; }
        #endregion

        #region Viewmodel parameters

        private QuantifiedValueSlideableLength circleSize;
        /// <summary>
        /// The Equals guard stops a notification when the same instance is assigned again. The
        /// value is created lazily by UpdateCircleDisplay, so it stays null until the overlay is
        /// first shown.
        /// </summary>
        public QuantifiedValueSlideableLength CircleSize
        {
            get
            {
                return circleSize;
            }
            set
            {
                if (Equals(circleSize, value)) return;
                circleSize = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Set to false while the probe offset is being measured, so the two calibrations cannot
        /// run at the same time. The probe property below works the other way round.
        /// </summary>
        public bool IsTopCameraOffsetMeasurementButtonEnabled
        {
            get
            {
                return isTopCameraOffsetMeasurementButtonEnabled;
            }
            set
            {
                isTopCameraOffsetMeasurementButtonEnabled = value;
                NotifyPropertyChanged();
            }
        }
        public bool IsProbeOffsetMeasurementButtonEnabled
        {
            get
            {
                return isProbeOffsetMeasurementButtonEnabled;
            }
            set
            {
                isProbeOffsetMeasurementButtonEnabled = value;
                NotifyPropertyChanged();
            }
        }
        public Visibility IsCalibMeasureProbeOffsetDescriptionVisible
        {
            get
            {
                return isCalibMeasureProbeOffsetDescriptionVisible;
            }
            set
            {
                isCalibMeasureProbeOffsetDescriptionVisible = value;
                NotifyPropertyChanged();
            }
        }
        public Visibility IsCalibMeasureTopCameraOffsetDescriptionVisible
        {
            get
            {
                return isCalibMeasureTopCameraOffsetDescriptionVisible;
            }
            set
            {
                isCalibMeasureTopCameraOffsetDescriptionVisible = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Holds the measured probe offset until the user confirms it. It also raises a
        /// notification for the difference property, because that property is computed from this
        /// value.
        /// </summary>
        public Vector2D StageToProbeOffset
        {
            get
            {
                return stageToProbeOffset;
            }
            private set
            {
                stageToProbeOffset = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(StageToProbeOffsetDifference));
            }
        }
        /// <summary>
        /// Reads and writes the bot settings object directly. Assigning here changes the active
        /// probe offset and notifies the difference property.
        /// </summary>
        public Vector2D CurrentStageToProbeOffset
        {
            get
            {
                return deviceManager.Settings.BotSettings.ProbeOffset;
            }
            private set
            {
                deviceManager.Settings.BotSettings.ProbeOffset = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(StageToProbeOffsetDifference));
            }
        }
        /// <summary>
        /// The measured value minus the active value, per axis. For example, measured (1.5, 2.0)
        /// and active (1.2, 2.1) give (0.3, -0.1).
        /// </summary>
        public Vector2D StageToProbeOffsetDifference
        {
            get
            {
                return new Vector2D(StageToProbeOffset.X - CurrentStageToProbeOffset.X, StageToProbeOffset.Y - CurrentStageToProbeOffset.Y);
            }
        }

        public Vector2D StageToTopCameraOffset
        {
            get
            {
                return stageToTopCameraOffset;
            }
            private set
            {
                stageToTopCameraOffset = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(StageToTopCameraOffsetDifference));
            }
        }
        /// <summary>
        /// Like the probe version, it writes the offset straight into the bot settings and updates
        /// the top camera difference.
        /// </summary>
        public Vector2D CurrentStageToTopCameraOffset
        {
            get
            {
                return deviceManager.Settings.BotSettings.TopCameraOffset;
            }
            private set
            {
                deviceManager.Settings.BotSettings.TopCameraOffset = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(StageToTopCameraOffsetDifference));
            }
        }
        public Vector2D StageToTopCameraOffsetDifference
        {
            get
            {
                return new Vector2D(StageToTopCameraOffset.X - CurrentStageToTopCameraOffset.X, StageToTopCameraOffset.Y - CurrentStageToTopCameraOffset.Y);
            }
        }

        public int ProcessedCount
        {
            get
            {
                return processedCount;
            }
            private set
            {
                processedCount = value;
                NotifyPropertyChanged();
            }
        }
        private string measurementApply { get; set; }
        public string MeasurementApply
        {
            get
            {
                return measurementApply;
            }
            private set
            {
                measurementApply = value;
                NotifyPropertyChanged();
            }
        }

        public Visibility IsProbeOffsetMeasurementApplyVisible
        {
            get
            {
                return isProbeOffsetMeasurementApplyVisible;
            }
            set
            {
                isProbeOffsetMeasurementApplyVisible = value;
                NotifyPropertyChanged();
            }
        }
        public Visibility IsTopCameraOffsetMeasurementApplyVisible
        {
            get
            {
                return isTopCameraOffsetMeasurementApplyVisible;
            }
            set
            {
                isTopCameraOffsetMeasurementApplyVisible = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Forwards to the shared helper and raises no PropertyChanged of its own. Its value
        /// decides whether the delete commands stop and restart collision checking.
        /// </summary>
        public bool CheckForCollisionBeforePrint
        {
            get
            {
                return multiUsedFunctions.CheckForCollisionBeforePrint;
            }
            set
            {
                multiUsedFunctions.CheckForCollisionBeforePrint = value;
            }
        }        

        /// <summary>
        /// Updated through the static SubstrateNameChanged event that the constructor subscribes
        /// to.
        /// </summary>
        public string SubstrateName
        {
            get { return substrateName; }
            set
            {
                substrateName = value;
                NotifyPropertyChanged();
            }
        }
        private void UpdateSubstrateName(string value)
        {
            SubstrateName = value;
        }
        /// <summary>
        /// Starts from the software flavor in the constructor. After that, each change of the
        /// maintenance mode setting replaces it.
        /// </summary>
        public Visibility MaintenanceComponentsVisibility
        {
            get { return maintenanceComponentsVisibility; }
            set
            {
                maintenanceComponentsVisibility = value;
                NotifyPropertyChanged();
            }
        }
        public Visibility IsSubstrateNameVisible
        {
            get { return isSubstrateNameVisible; }
            set
            {
                isSubstrateNameVisible = value;
                NotifyPropertyChanged();
            }
        }
        #endregion

        #region Fields and Constructor

        private UIElement overlay;
        private DisplayManager displayManager;
        private DeviceManager deviceManager;
        private VideoToolManager videoToolManager;
        private Telvanex.Worktable.Worktable worktable;
        private readonly ILog logger;
        private ContentScaler circleContentScaler;
        /// <summary>
        /// Shared object that owns the processed item collection, the collision checker and the
        /// 3D/JSON preview helpers.
        /// </summary>
        private FunctionsUsedInPrinting3DAndListTool multiUsedFunctions;
        /// <summary>
        /// Within this class, it is true only while the delete-selected command runs, and the
        /// finally block resets it even after a failure.
        /// </summary>
        public bool deletionInProgress;
        private StoringAndRestoringData storingAndRestore;
        private Environment environment;

        /// <summary>
        /// Both measurement buttons start enabled, and the description panels and apply prompts
        /// start collapsed.
        /// </summary>
        private bool isTopCameraOffsetMeasurementButtonEnabled = true;
        private bool isProbeOffsetMeasurementButtonEnabled = true;

        private Visibility isCalibMeasureProbeOffsetDescriptionVisible = Visibility.Collapsed;
        private Visibility isCalibMeasureTopCameraOffsetDescriptionVisible = Visibility.Collapsed;

        private Visibility isProbeOffsetMeasurementApplyVisible = Visibility.Collapsed;
        private Visibility isTopCameraOffsetMeasurementApplyVisible = Visibility.Collapsed;
        private string substrateName = "";

        private Visibility maintenanceComponentsVisibility = Visibility.Hidden;
        private Visibility isSubstrateNameVisible = Visibility.Collapsed;
        /// <summary>
        /// All dependencies come from the environment. The commands are built last, once the
        /// helper, the worktable and the logger are set, because their handlers use them.
        /// </summary>
        public ListToolContext(Environment env, VideoToolManager videoToolManager)
        {
            environment = env;
            deviceManager = env.DeviceManager;
            displayManager = env.EnvironmentModel.DisplayManager;            
            this.videoToolManager = videoToolManager;
            // The substrate name is shown only in the Development flavor.
            IsSubstrateNameVisible = (env.EnvironmentModel.Flavor == SoftwareFlavor.Development) ? Visibility.Visible : Visibility.Collapsed;

            // Set visibility based on initial maintenance mode
            MaintenanceComponentsVisibility = (env.EnvironmentModel.Flavor == SoftwareFlavor.Maintenance) ? Visibility.Visible : Visibility.Collapsed;
            // Handle changes in MaintenanceMode
            env.EnvironmentModel.Bot.ActiveConfiguration.MaintenanceMode.PropertyChanged += MaintenanceMode_PropertyChanged;
            worktable = env.Worktable;
            logger = Telvanex.Shared.Logging.LogFactory.GetLogger(typeof(ListToolContext));
            multiUsedFunctions = env.MultiUsedFunctions;
            storingAndRestore = env.StoringAndRestoringData;

            // A static event, so this instance stays subscribed to it for as long as the event
            // source exists.
            SubstrateNameClass.SubstrateNameChanged += UpdateSubstrateName; // substrate name update in .csv metafile


            // These three preview commands only forward their typed parameter to the shared
            // helper.
            Preview3DCmd = new DelegateCmd<PrintJob>((job) => multiUsedFunctions.Show3DPreview(job));

            ShowJSONParameters = new DelegateCmd<BaseParameterPrintJob>((job) => multiUsedFunctions.ShowParametersFromJson(job));



            PreviewErrorMessageCmd = new DelegateCmd<BatchItem<PrintJobBase>>((item) => multiUsedFunctions.ShowError(item));
            // Removes a single item. When collision checking is enabled, the checker must not be
            // running while the item is removed.
            RemoveProcessedFileCmd = new DelegateCmd<BatchItem<PrintJobBase>>((BatchItem) =>
            {
                try
                {             
                    //Remove item if no collision checking has started or has finished    
                    if (!CheckForCollisionBeforePrint)
                    {       
                        DeleteProcessedBatchItemAndDeleteFileIfReloaded(BatchItem);
                    }
                    //Remove item only when collision checking is finished to avoid race condition where removed items are added back by the collison checker
                    else
                    {
                        // If the check has already finished, there is nothing to cancel, so
                        // dependencies are removed and the item is deleted at once.
                        if (multiUsedFunctions.CollisionChecker.CollisionCheckingTask.IsCompleted)
                        {
                            BatchItem.RemoveDependencies();
                            DeleteProcessedBatchItemAndDeleteFileIfReloaded(BatchItem);
                        }
                        else
                        {
                            // Cancels the running check and blocks the calling thread until the
                            // task ends. Only then are dependencies and the item removed.
                            multiUsedFunctions.CollisionChecker.CancellationTokenSourceForCollision.Cancel();
                            multiUsedFunctions.CollisionChecker.CollisionCheckingTask.Wait();
                            BatchItem.RemoveDependencies();
                            DeleteProcessedBatchItemAndDeleteFileIfReloaded(BatchItem);
                            // A fresh token is needed because the old one stays cancelled. The
                            // check then restarts at the last position used for a collision
                            // calculation.
                            multiUsedFunctions.CollisionChecker.ResetCancellationToken();
                            multiUsedFunctions.CheckItemsForCollision(multiUsedFunctions.CollisionChecker.LatestLocationCollisionCalculation);
                        }
                    }
                    //Update SrcPathandHighestPrintedStructure only when the new height has to be measured, other wise src path and the height can be made to default
                    if (worktable.SrcPathAndHeightOfHighestPrintedStructure.Item1 == BatchItem.Job.SourceFile)                    
                    {
                        // get the latest structure from the processed file
                        var tallestJob = ProcessedBatchItems.Where(x => x.InitialState != BatchItem<PrintJobBase>.States.ParameterJob && x.InitialState != BatchItem<PrintJobBase>.States.ActionJob).ToList().Select(x=>new BatchItem<PrintJob>((PrintJob)x.Job, x.WasFileReloaded)).OrderByDescending(x => x.Job.ProcessedFileInfo.ProcessedHighestRelativeZ).Select(s=>s.Job).FirstOrDefault();
                        // tallestJob is null when no printable job remains, and the marker then resets to
                        // "empty" with height 0. If jobs of 30 µm and 120 µm remain, the 120 µm
                        // job becomes the new highest structure.
                        if (tallestJob != null)
                        {
                            worktable.SrcPathAndHeightOfHighestPrintedStructure = new Tuple<string, Length>(tallestJob.SourceFile, tallestJob.ProcessedFileInfo.ProcessedHighestRelativeZ);
                        }
                        else
                        {
                            worktable.SrcPathAndHeightOfHighestPrintedStructure = new Tuple<string, Length>("empty", Length.FromMicrometer(0));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure inside the removal is shown to the user and logged. The
                    // command itself does not rethrow.
                    CustomMessageBox.Show("Error", "An error happened while a deletion of a processed file was in progress, please contact the developer ", MessageBoxButton.OK, CustomMessageBoxImage.Error);
                    logger.Error("The processed file failed to delete", ex);
                }
            });

            // Removes several items in one pass. The highest-structure marker is passed in before
            // removal so the removal routine can report whether the tallest file was among the
            // items deleted.
            DeleteSelectedProcessedJobs = new DelegateCmd<System.Collections.IEnumerable>((SelectedItems) =>
            {
                // Because removal of file is not immediate, returning to collision detection causes an issue of looking at Processed batch items in already removed files
                deletionInProgress = true;
                bool highestFileWasRemoved = false;
                try
                {

                    //forcing System.Linq conversion of selected items to https://learn.microsoft.com/en-us/dotnet/api/system.linq.enumerable.tolist
                    var batchItems = SelectedItems.Cast<BatchItem<PrintJobBase>>().ToList();
              
                    // Same cancel, wait, remove and restart order as the single-item command, so
                    // the checker does not see items that are being deleted.
                    if (CheckForCollisionBeforePrint)
                    {
                        multiUsedFunctions.CollisionChecker.CancellationTokenSourceForCollision.Cancel();                        
                        multiUsedFunctions.CollisionChecker.CollisionCheckingTask.Wait();
                        // Dependencies are removed for every selected item before any item is
                        // removed from the collection.
                        foreach (BatchItem<PrintJobBase> i in SelectedItems)
                        {
                            i.RemoveDependencies();
                        }                      
                        highestFileWasRemoved = RemoveProcessedBatchItemsAndReturnIfHighestFileWasRemoved(batchItems, worktable.SrcPathAndHeightOfHighestPrintedStructure);   
                        multiUsedFunctions.CollisionChecker.ResetCancellationToken();
                        multiUsedFunctions.CheckItemsForCollision(multiUsedFunctions.CollisionChecker.LatestLocationCollisionCalculation);
                    }
                    else
                    {
                        highestFileWasRemoved = RemoveProcessedBatchItemsAndReturnIfHighestFileWasRemoved(batchItems, worktable.SrcPathAndHeightOfHighestPrintedStructure);                        
                    }
                    // Here only jobs whose exact runtime type is PrintJob count toward the new
                    // tallest structure; subclasses are skipped. If none remain, the marker is
                    // reset.
                    if (highestFileWasRemoved)
                    {
                        // get the latest structure from the processed file
                        var tallestJob = ProcessedBatchItems.Where(x => x.Job.GetType() == typeof(PrintJob)).ToList().Select(x => new BatchItem<PrintJob>((PrintJob)x.Job, x.WasFileReloaded)).OrderByDescending(x => x.Job.ProcessedFileInfo.ProcessedHighestRelativeZ).Select(s => s.Job).FirstOrDefault();
                        if (tallestJob != null)
                        {
                            worktable.SrcPathAndHeightOfHighestPrintedStructure = new Tuple<string, Length>(tallestJob.SourceFile, tallestJob.ProcessedFileInfo.ProcessedHighestRelativeZ);
                        }
                        else
                        {
                            worktable.SrcPathAndHeightOfHighestPrintedStructure = new Tuple<string, Length>("empty", Length.FromMicrometer(0));
                        }
                    }
                    // Removal of stored batch items
                    try
                    {
                        // Removes stored entries for the whole selection. A failure here is only
                        // logged, so the deletion still counts as done.
                        storingAndRestore.RemoveStoredBatchItems(batchItems);
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"An error happened when a .CSV file of the stored substrate was supposed to be deleted", ex);
                    }
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("Error", "An error happened while a deletion of a processed file was in progress, please contact the developer ", MessageBoxButton.OK, CustomMessageBoxImage.Error);
                    logger.Error("The processed file/s failed to delete", ex);
                }
                finally
                {
                    // Runs even after an error, so the flag cannot stay set.
                    deletionInProgress = false;
                }
            });
            // Initiate the commands for which only one must exsit
            if (MeasureProbeOffsetCmd == null)
            {
                // The null checks always pass in a freshly built instance, so each command is
                // created exactly once here.
                MeasureProbeOffsetCmd = new AfmCmd(null, PrepareToMeasureProbeOffset, null);
                // Registering with the Bot lets the Bot run this command from outside the view, in
                // addition to the binding.
                deviceManager.Bot.AddExternalCmd(MeasureProbeOffsetCmd);
            }
            if (CancelProbeOffsetMeasurementCmd == null)
            {
                CancelProbeOffsetMeasurementCmd = new AfmCmd(null, CancelProbeOffsetMeasurement, null);
            }
            if (StartProbeOffsetMeasurement == null)
            {
                StartProbeOffsetMeasurement = new AfmCmd(null, StartMeasuringProbeOffset, null);
            }
            if (ConfirmNewProbeOffsetCmd == null)
            {
                ConfirmNewProbeOffsetCmd = new AfmCmd(ConfirmNewProbeOffset, null, null);
            }
            if (DeclineNewProbeOffset == null)
            {
                DeclineNewProbeOffset = new AfmCmd(DeclineNewOffset, null, null);
            }
            if (MeasureTopCameraOffsetCmd == null)
            {
                MeasureTopCameraOffsetCmd = new AfmCmd(null, PrepareToMeasureTopCameraOffset, null);
                deviceManager.Bot.AddExternalCmd(MeasureTopCameraOffsetCmd);
            }
            if (CancelTopCameraOffsetMeasurementCmd == null)
            {
                // Uses the probe cancel handler, which resets the circle, both buttons and both
                // description panels, so it also serves the top camera.
                CancelTopCameraOffsetMeasurementCmd = new AfmCmd(null, CancelProbeOffsetMeasurement, null);
            }
            if (StartTopCameraOffsetMeasurement == null)
            {
                StartTopCameraOffsetMeasurement = new AfmCmd(null, StartMeasuringTopCameraOffset, null);
            }
            if (ConfirmNewTopCameraOffsetCmd == null)
            {
                ConfirmNewTopCameraOffsetCmd = new AfmCmd(ConfirmNewTopCameraOffset, null, null);
            }
            if (DeclineNewTopCameraOffset == null)
            {
                DeclineNewTopCameraOffset = new AfmCmd(DeclineNewOffset, null, null);
            }
            // Taken from the helper, so it shares that helper's move-to-start behaviour.
            MoveToStartCmd = multiUsedFunctions.MoveToTravelHeightAndStartPosCmd;

        }
        /// <summary>
        /// The sender is expected to be the maintenance mode enum setting. Its selected text is
        /// parsed back into the enum, and any value other than Disable shows the maintenance
        /// components.
        /// </summary>
        private void MaintenanceMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Check if Device is in Maintenance Mode or in Operator Mode
            Enum.TryParse<IBotSettings.DisableEnableEnum>((sender as QuantifiedEnumNames<IBotSettings.DisableEnableEnum>).SelectedValue, out var setting);
            // An enabled setting shows the maintenance components.
            MaintenanceComponentsVisibility = (setting != IBotSettings.DisableEnableEnum.Disable) ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region Normal Functions

        // Function for inital setup of the page 
        private IResult PrepareToMeasureProbeOffset(object param)
        {
            try
            {
                // The other calibration button is disabled even when the parameter is not a
                // PrintJob and no move happens.
                IsTopCameraOffsetMeasurementButtonEnabled = false;
                // Only a PrintJob moves the stage to travel height and the start position, shows
                // the circle overlay and shows the instructions.
                if (param is PrintJob job)
                {
                    multiUsedFunctions.MoveToTravelHeightAndStartPos(param);
                    //showing overlay tool        
                    UpdateCircleDisplay(true);
                    IsCalibMeasureProbeOffsetDescriptionVisible = Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                logger.Warn(e);
            }
            return null;
        }

        private IResult PrepareToMeasureTopCameraOffset(object param)
        {
            try
            {
                // Mirrors the probe preparation: the probe button is disabled and the same move
                // and overlay are used.
                IsProbeOffsetMeasurementButtonEnabled = false;

                if (param is PrintJob job)
                {
                    multiUsedFunctions.MoveToTravelHeightAndStartPos(param);
                    //showing overlay tool        
                    UpdateCircleDisplay(true);
                    IsCalibMeasureTopCameraOffsetDescriptionVisible = Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                logger.Warn(e);
            }
            return null;
        }

        internal void AddProcessedBatchItem(BatchItem<PrintJobBase> batchItem)
        {
            // Adds to the collection owned by the shared helper, so every other user of that
            // collection sees the new item.
            ProcessedBatchItems.Add(batchItem);
        }

        

        /// <summary>
        /// Removes the item from the shared collection, then removes its stored entries. A storage
        /// failure is logged and does not stop the removal, and a full garbage collection follows.
        /// </summary>
        private void DeleteProcessedBatchItemAndDeleteFileIfReloaded(BatchItem<PrintJobBase> batchItem)
        {
            ProcessedBatchItems.Remove(batchItem);
            try
            {
                storingAndRestore.RemoveStoredBatchItems(new List<BatchItem<PrintJobBase>>() { batchItem });
            }
            catch (Exception ex)
            {
                logger.Error($"An error happened when a .CSV file of the stored substrate was supposed to be deleted", ex);
            }
            batchItem = null;
            GC.Collect();
        }
        // If offset measurement are canled, reset the CircleTool and set all data to default states
        private IResult CancelProbeOffsetMeasurement(object unused)
        {
            try
            {
                //Update the overlay tool
                UpdateCircleDisplay(false);
                // Cancelling re-enables both measurement buttons and collapses both description
                // panels, no matter which calibration was running.
                IsTopCameraOffsetMeasurementButtonEnabled = true;
                IsProbeOffsetMeasurementButtonEnabled = true;
                IsCalibMeasureProbeOffsetDescriptionVisible = Visibility.Collapsed;
                IsCalibMeasureTopCameraOffsetDescriptionVisible = Visibility.Collapsed;
            }
            catch (Exception e)
            {
                logger.Warn(e);
            }
            return null;
        }
        // Measure offset for the probe
        private IResult StartMeasuringProbeOffset(object param)
        {
            //required to cast paramters, since this function is called from external
            if (!(param is PrintJob printJob)) return null;
            try
            {
                // The current stage position under the top camera frame, reduced to X and Y.
                var probePos = worktable.GetCurrentPositionBelow(worktable.TopCamCoordinates, deviceManager.Bot).ToXY();
                // Changes the job's start position to the top camera frame so that both positions
                // use the same frame before subtracting.
                var startPos = printJob.GetStartPos().To(worktable.TopCamCoordinates); // Ther is no alternative to .To, becasue GetCurrentZHeight requires Matrix not Bot position
                var botProbeOffset = new Vector2D(probePos.X - startPos.X, probePos.Y - startPos.Y);
                // The raw stage difference is turned into the stored probe offset by the
                // worktable.
                StageToProbeOffset = worktable.CalculateProbeOffset(botProbeOffset);

                // Compares the new offset with the bottom camera offset from settings, in
                // millimetres. For example, a difference of (0.6, 0.9) mm gives a distance of
                // about 1.08 mm, which is more than 1, so the warning text is chosen.
                if (Math.Sqrt(Math.Pow(StageToProbeOffset.X.ToMillimeter() - deviceManager.Settings.BotSettings.BottomCameraOffset.X.ToMillimeter(), 2) + Math.Pow(StageToProbeOffset.Y.ToMillimeter() - deviceManager.Settings.BotSettings.BottomCameraOffset.Y.ToMillimeter(), 2)) > 1) //if new offset is far from initial/calib microscope
                {
                    MeasurementApply = "The new offset values are outside the recommended scope, do you wish to apply them?";
                }
                else
                {
                    MeasurementApply = "Do you wish to apply the new offset values?";
                }
                UpdateCircleDisplay(false);
                IsCalibMeasureProbeOffsetDescriptionVisible = Visibility.Collapsed;
                IsProbeOffsetMeasurementApplyVisible = Visibility.Visible;

            }
            catch (Exception e)
            {
                logger.Warn(e);
            }
            return null;
        }
        // Measure offset for the top camera
        private IResult StartMeasuringTopCameraOffset(object param)
        {
            //required to cast paramters, since this function is called from external
            if (!(param is PrintJob job)) return null;
            try
            {
                //Get worktable x-y coordinate values
                var worktablePos = worktable.GetCurrentPositionBelow(worktable.TopCamCoordinates, deviceManager.Bot).ToXY();
                var startPos = job.GetStartPos();
                // Start position minus current position, per axis. For example, start (10, 5) and
                // current (10.2, 4.9) give an offset of (-0.2, 0.1).
                StageToTopCameraOffset = new Vector2D(startPos.X - worktablePos.X, startPos.Y - worktablePos.Y);
                MeasurementApply = "Do you wish to apply the new offset values?";
                UpdateCircleDisplay(false);
                IsCalibMeasureTopCameraOffsetDescriptionVisible = Visibility.Collapsed;
                IsTopCameraOffsetMeasurementApplyVisible = Visibility.Visible;

            }
            catch (Exception e)
            {
                logger.Warn(e);
            }
            return null;
        }
        // Confirm top camera/new offset 
        private void ConfirmNewTopCameraOffset(object unused)
        {
            // The worktable is updated before the settings value, and only after that does the
            // view hide the prompt.
            worktable.SetTopCameraOffset(StageToTopCameraOffset);
            CurrentStageToTopCameraOffset = StageToTopCameraOffset;
            // Reporting is queued, not awaited, so confirming does not wait for the production
            // database.
            environment.ProductionDatabaseCaller.EnqueueCall(() => environment.ProductionDatabaseCaller.ReportTopCameraOffsetMeasurementExecution(environment.PrinterOperator.ShortName, environment.CapaVersionString, environment.Settings.SystemSettings.CERESSerialNumber));
            IsTopCameraOffsetMeasurementApplyVisible = Visibility.Collapsed;
            IsProbeOffsetMeasurementButtonEnabled = true;
        }
        // Confirm probe/new offset
        private void ConfirmNewProbeOffset(object unused)
        {
            // Writes the probe offset to the worktable and to the settings. No production database
            // report is queued here.
            worktable.SetProbeOffset(StageToProbeOffset);
            CurrentStageToProbeOffset = StageToProbeOffset;
            IsProbeOffsetMeasurementApplyVisible = Visibility.Collapsed;
            IsTopCameraOffsetMeasurementButtonEnabled = true;
        }
        // Decline new offset
        private void DeclineNewOffset(object unused)
        {
            // Serves both calibrations, so it resets the prompts and buttons of both.
            IsProbeOffsetMeasurementApplyVisible = Visibility.Collapsed;
            IsTopCameraOffsetMeasurementApplyVisible = Visibility.Collapsed;
            IsTopCameraOffsetMeasurementButtonEnabled = true;
            IsProbeOffsetMeasurementButtonEnabled = true;
        }
        #region Private Helper functions
        private Vector2D stageToProbeOffset;
        private Vector2D stageToTopCameraOffset;
        /// <summary>
        /// Counting processed batch items since each print job has multiple batch items
        /// </summary>
        private int processedCount;
        /// <summary>
        /// CallerMemberName fills in the calling property's name. Setters that also notify
        /// dependent properties pass those names explicitly.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Update the width of the circle in from the viewmodel and paramter is true, then show the circle else hide it
        /// </summary>
        /// <param name="show"></param>
        protected void UpdateCircleDisplay(bool show)
        {
            // The overlay is built on the first call only. Later calls reuse it and only show or
            // hide it.
            if (overlay == null)
            {
                // The circle's default diameter is 25 µm, adjustable between 5 and 200 µm.
                CircleSize = new QuantifiedValueSlideableLength("Circle size (inner diameter)", Length.FromMicrometer(25),
                            new Range<Length>(Length.FromMicrometer(5), Length.FromMicrometer(200)), 1);
                var contentScalerVm = new ContentScalerVM(displayManager, true);
                // The WPF elements are created through the application dispatcher, because UI
                // objects must belong to the UI thread.
                ActionHelper.Dispatch(Application.Current, () =>
                {
                    circleContentScaler = new ContentScaler
                    {
                        Scaling = contentScalerVm,
                        Content = new CalibrationOverlay(),
                        DesiredHeight = CircleSize.QuantifiedValue,
                        DesiredWidth = CircleSize.QuantifiedValue
                    };

                    overlay = new ContentClipper { ClippedContent = circleContentScaler };
                });
            }
            ActionHelper.Dispatch(Application.Current, () =>
            {
                // Showing subscribes to size changes and hiding unsubscribes again. Each show adds
                // one handler, so show and hide calls should alternate.
                if (show)
                {
                    videoToolManager.Show(overlay, VideoToolMode.Scaled);
                    CircleSize.SynchRequired += CircleSizeChanged;
                }
                else
                {
                    videoToolManager.Hide(overlay, VideoToolMode.Scaled);
                    CircleSize.SynchRequired -= CircleSizeChanged;
                }
            });
        }
        /// <summary>
        /// Width and height are set to the same value so the circle stays round. The content scaler
        /// must already exist, which UpdateCircleDisplay ensures before it subscribes.
        /// </summary>
        protected void CircleSizeChanged(Length value)
        {
            circleContentScaler.DesiredHeight = value;
            circleContentScaler.DesiredWidth = value;
        }


        /// <summary>
        /// Matches items by Job rather than by batch item. Every processed item whose job belongs
        /// to a given item is removed, including items that were not selected.
        /// </summary>
        public bool RemoveProcessedBatchItemsAndReturnIfHighestFileWasRemoved(IList<BatchItem<PrintJobBase>> bItems, Tuple<string, Length> highestStructure)
        {
            bool highestFileWasRemoved = false;
            HashSet<PrintJobBase> cmpBItems = new HashSet<PrintJobBase>(bItems.Select(r => r.Job));
            // Walks backwards so that removing an entry does not shift entries not yet visited.
            // For [A1, B, A2] with job A given, A2 goes first, B stays, and A1 goes last.
            for (int i = multiUsedFunctions.ProcessedBatchItems.Count - 1; i >= 0; i--)
            {
                if (cmpBItems.Contains(multiUsedFunctions.ProcessedBatchItems[i].Job))
                {
                    // The result becomes true if any removed item's source file equals the path in
                    // the highest-structure marker.
                    if (highestStructure.Item1 == ProcessedBatchItems[i].Job.SourceFile) highestFileWasRemoved = true;
                    DeleteProcessedBatchItemAndDeleteFileIfReloaded(ProcessedBatchItems[i]);
                }
            }
            return highestFileWasRemoved;
        }
    }
    #endregion
    #endregion

}
