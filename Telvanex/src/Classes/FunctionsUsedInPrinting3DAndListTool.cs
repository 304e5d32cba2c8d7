/*
 * Coordinates collision checking, previews and start-position moves for a batch of print jobs. Two
 * observable collections, pending and processed batch items, are created once and handed together
 * with the substrate validator to CollisionChecker on every check. Switching
 * CheckForCollisionBeforePrint on starts a check from the first item. Switching it off cancels the
 * running check, then clears dependency links and restores item states. The constructor wraps the
 * two start-position moves in AfmCmd objects and registers them with the bot. Dialogs open through
 * ModalDialogManager on worker tasks, while error boxes are marshalled to the UI dispatcher.
 */
using Telvanex.Actions.Print3D;
using Telvanex.CollisionChecking;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;

namespace Telvanex.Classes
{
    public class FunctionsUsedInPrinting3DAndListTool
    {
        private readonly log4net.ILog logger;

        private InstrumentController.InstrumentController InstrumentController;
        private DeviceManager DeviceManager;
        private Worktable.Worktable Worktable;
        public CollisionChecker CollisionChecker { get; }


        /// <summary>
        /// Passed unchanged into every CollisionChecker.CheckItemsForCollision call made here.
        /// </summary>
        public Func<BatchItem<PrintJobBase>, ValidationOutcome> ValidateIfStructureIsInSubstrate;

        /// <summary>
        /// Starts false, so no check runs until the property is first set to true.
        /// </summary>
        private bool checkForCollisionsBeforePrint = false;

        private ObservableCollection<BatchItem<PrintJobBase>> processedBatchItems;
        private ObservableCollection<BatchItem<PrintJobBase>> batchItems;

        public AfmCmd MoveToStartCmd { get; }
        public AfmCmd MoveToTravelHeightAndStartPosCmd { get; }

        public Action<bool> IsMappingOrPrintingInProgress;
        public Action<bool> GripAndDropIsInProgress;

        public bool CheckForCollisionBeforePrint
        {
            get { return checkForCollisionsBeforePrint; }
            set
            {
                // Acts only on a real change. The check is started or stopped before the field is
                // updated, so during CollisionCheckFromStart the getter still returns the old
                // value.
                if (checkForCollisionsBeforePrint != value)
                {
                    if (!value)
                    {
                        StopCalculatingAndRefreshPrintItems();
                    }
                    else
                    {
                        CollisionCheckFromStart();
                    }
                    checkForCollisionsBeforePrint = value;
                }
            }
        }

        public FunctionsUsedInPrinting3DAndListTool(InstrumentController.InstrumentController instrumentController, DeviceManager deviceManager, Worktable.Worktable worktable, CollisionChecker collisionChecker)
        {
            InstrumentController = instrumentController;
            DeviceManager = deviceManager;
            Worktable = worktable;
            // These collections are not reassigned anywhere in this class. References taken from
            // BatchItems and ProcessedBatchItems therefore stay current.
            batchItems = new ObservableCollection<BatchItem<PrintJobBase>>();
            processedBatchItems = new ObservableCollection<BatchItem<PrintJobBase>>();
            CollisionChecker = collisionChecker;
            MoveToStartCmd = new AfmCmd(null, MoveToStartPos);
            MoveToTravelHeightAndStartPosCmd = new AfmCmd(null, MoveToTravelHeightAndStartPos);
            // Registering the commands with the bot lets it run MoveToStartPos and
            // MoveToTravelHeightAndStartPos when they are executed.
            deviceManager.Bot.AddExternalCmd(MoveToStartCmd);
            deviceManager.Bot.AddExternalCmd(MoveToTravelHeightAndStartPosCmd);
            logger = LogFactory.GetLogger(typeof(FunctionsUsedInPrinting3DAndListTool));
        }
        public ObservableCollection<BatchItem<PrintJobBase>> ProcessedBatchItems
        {
            get { return processedBatchItems; }
        }
        public ObservableCollection<BatchItem<PrintJobBase>> BatchItems
        {
            get { return batchItems; }
        }
        public Pos2D RotationSourceFromMappingTool { get; private set; }

        /// <summary>
        /// Cancels the running check and blocks until its task ends. A fault is logged once per
        /// inner exception and produces a single error box. The finally block always runs, whatever
        /// the outcome.
        /// </summary>
        public void StopCalculatingAndRefreshPrintItems()
        {
            CollisionChecker.CancellationTokenSourceForCollision.Cancel();
            try
            {
                CollisionChecker.CollisionCheckingTask?.Wait();
            }
            catch (AggregateException ae)
            {
                foreach (var ex in ae.InnerExceptions)
                {
                    logger.Error("Collision checking task faulted", ex);
                }
                // Invoke is synchronous, so this caller waits until the message box is handled on
                // the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Error", "An error occurred during collision checking.", MessageBoxButton.OK, CustomMessageBoxImage.Error, "");
                });
            }
            finally
            {
                CollisionChecker.ResetCancellationToken();
                // Resetting to 0 makes the next check begin at the first item.
                CollisionChecker.LatestLocationCollisionCalculation = 0;
                foreach (var pItem in processedBatchItems)
                {
                    pItem.BatchItemsFileDependsOn.Clear();
                    pItem.DependentBatchItems.Clear();
                }
                foreach (var bItem in batchItems)
                {
                    bItem.BatchItemsFileDependsOn.Clear();
                    bItem.DependentBatchItems.Clear();
                    // Items flagged IncorrectCoordinateSystem keep that flag; every other item
                    // goes back to its InitialState.
                    if (bItem.State != BatchItem<PrintJobBase>.States.IncorrectCoordinateSystem)
                        bItem.State = bItem.InitialState;
                }
            }
        }

        public void CollisionCheckFromStart()
        {
            CollisionChecker.CheckItemsForCollision(batchItems, processedBatchItems, ValidateIfStructureIsInSubstrate, 0);
        }
        /// <summary>
        /// A null Job shows "Unknown file". A null or whitespace ErrorMessage shows "No details
        /// available." Trailing whitespace is trimmed, so a message "Bad layer\n" becomes "Bad
        /// layer" before the closing advice line.
        /// </summary>
        public void ShowError(BatchItem<PrintJobBase> batchItem)
        {
            string jobName = batchItem.Job?.Name ?? "Unknown file";
            string errorMessage = string.IsNullOrWhiteSpace(batchItem.ErrorMessage)
                ? "No details available."
                : batchItem.ErrorMessage.TrimEnd();
            string headline = $"❌ Print job failed: {jobName}";
            string description = "The print job could not be completed.\n\n"
                                + errorMessage +
                                "\n\nPlease check the file and try again.";
            Application.Current.Dispatcher.Invoke(() =>
            {
                CustomMessageBox.Show("Error", description, headline, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "");
            });
        }

        public void Show3DPreview(PrintJob job, string State = "")
        {
            Preview3DDialog printPreview;
            try
            {
                // Reuses an existing view model or builds one from PrintStructure.
                job.Preview3DVM = job.Preview3DVM ?? new Preview3DVM(job.PrintStructure);
                printPreview = new Preview3DDialog(job.Preview3DVM, true)
                {
                    MinWidth = 900,
                    MinHeight = 800
                };
                // ShowDialog runs on a worker task. Once it returns, the dialog is disposed and
                // Preview3DVM is cleared, so the next preview builds a fresh view model.
                // Exceptions inside this task are not caught by the surrounding catch.
                Task.Run(() =>
                {
                    ModalDialogManager.GetInstance().ShowDialog(job.Name, printPreview, job.Preview3DVM);
                    printPreview.Dispose();
                    printPreview = null;
                    job.Preview3DVM = null;
                });
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
                State = ex.Message;
            }
        }

        public void ShowParametersFromJson(PrintJobBase job, string State = "")
        {
            PreviewParametersDialog printerParametersControl;
            PrintingParametersVM printingParametersVM;
            try
            {
                // Any job that is not an ActionPrintJob is cast with as to ParameterPrintJob.
                // Another type yields null, so the call throws, and the catch below logs it.
                if (job is ActionPrintJob)
                    printingParametersVM = (job as ActionPrintJob).CreatePrintingParametersVM();
                else
                    printingParametersVM = (job as ParameterPrintJob).CreatePrintingParametersVM();
                printerParametersControl = new PreviewParametersDialog()
                {
                    DataContext = printingParametersVM
                };
                Task.Run(() =>
                {
                    ModalDialogManager.GetInstance().ShowDialog(job.Name, printerParametersControl, printingParametersVM);

                });
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
                State = ex.Message;
            }
        }

        internal IResult? MoveToStartPos(object param)
        {
            try
            {
                // A parameter that is not a PrintJob returns null without moving anything.
                if (param is not PrintJob job) return null;
                Pos2D pos = job.GetStartPos();
                InstrumentController.ToTopCam();
                Bot bot = DeviceManager.Bot;

                // Holding the bot lock for the whole move keeps other lock holders from moving the
                // bot in the middle of it.
                using (bot.Lock())
                {
                    // Moves the top camera to the job's start position and retracts the cantilever
                    // first.
                    BotChauffeur.CamToXY(bot, Worktable, CameraPositions.Top, pos, RetractCantileverOptions.Retract, default);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The stack trace is shown as the body and the exception message as the
                    // headline.
                    CustomMessageBox.Show("Warning", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK");
                });
            }
            // Returns null on every path, whether the move succeeded, failed or was skipped.
            return null;
        }

        internal IResult? MoveToTravelHeightAndStartPos(object param)
        {
            try
            {
                if (param is not PrintJob job) return null;
                Pos2D pos = job.GetStartPos();
                InstrumentController.ToTopCam();
                Bot bot = DeviceManager.Bot;

                using (bot.Lock())
                {
                    // Rising to travel height before the XY move means the lateral travel happens
                    // at that height. Both steps run inside one lock, so the bot cannot be taken
                    // over between them.
                    BotChauffeur.ToTravelHeight(bot, Worktable, default);
                    // Keep leaves the cantilever as it is, unlike the Retract used in
                    // MoveToStartPos.
                    BotChauffeur.CamToXY(bot, Worktable, CameraPositions.Top, pos, RetractCantileverOptions.Keep, default);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Warning", ex.StackTrace, ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Warning, "OK");
                });
            }
            return null;
        }


        /// <summary>
        /// Starts checking at the given index in BatchItems, so earlier items are not re-evaluated.
        /// </summary>
        public void CheckItemsForCollision(int fromWhichPosition)
        {
            CollisionChecker.CheckItemsForCollision(BatchItems, ProcessedBatchItems, ValidateIfStructureIsInSubstrate, fromWhichPosition);
        }

        /// <summary>
        /// Performs the same reset as StopCalculatingAndRefreshPrintItems but catches nothing, so
        /// an AggregateException from a faulted task reaches the caller. It also restores every
        /// item's state, including IncorrectCoordinateSystem ones.
        /// </summary>
        public void CleanAndRecheckCollision()
        {
            CollisionChecker.CancellationTokenSourceForCollision.Cancel();
            CollisionChecker.CollisionCheckingTask?.Wait();
            CollisionChecker.ResetCancellationToken();
            CollisionChecker.LatestLocationCollisionCalculation = 0;
            foreach (var item in processedBatchItems)
            {
                item.BatchItemsFileDependsOn.Clear();
                item.DependentBatchItems.Clear();
            }
            foreach (var item in batchItems)
            {
                item.BatchItemsFileDependsOn.Clear();
                item.DependentBatchItems.Clear();
                item.State = item.InitialState;
            }
            // LatestLocationCollisionCalculation is 0 after the reset above, so the recheck begins
            // at the first item.
            CollisionChecker.CheckItemsForCollision(batchItems, processedBatchItems, ValidateIfStructureIsInSubstrate, CollisionChecker.LatestLocationCollisionCalculation);
        }
    }
}
