/*
 * Turns one parameter file into a single runnable print step: a timed wait, moving the tip to a
 * wash well, a probe offset measurement, a chamber temperature setpoint, or a top-camera snapshot
 * of the chamber. The main constructor stores the environment, checks the parameter's range and
 * the loaded plate, and builds ActionToPerform as a closure over values computed at load time.
 * Each closure takes a CancellationToken and returns false if it stops early, or true once it
 * finishes. Errors found while building are shown in a dialog and logged instead of thrown, and
 * ParametersLoadSuccess is then left false.
 */
using System;
using System.Threading;
using System.Globalization;
using System.IO;
using Telvanex.Base.Plates;
using Telvanex.Classes;
using Telvanex.Classes.Models;
using Telvanex.Shared.Units;
using Telvanex.Shared.Logging;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using log4net;
using System.Windows;
using Telvanex.Actions.Print3D.Logging;
using System.Linq;
using Telvanex.Worktable;
using Telvanex.Settings;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Class for printing Actions (wait, temperature control, target well, probe offset measurement, chamber snapshot)
    /// </summary>
    public class ActionPrintJob : BaseParameterPrintJob
    {
        /// <summary>
        /// Optional sink for one CSV-style line per probe offset measurement; null when the caller
        /// passes none and in the file-only constructor.
        /// </summary>
        private BackgroundLogger BackgroundLogger;

        /// <summary>
        /// Set only by ReadActionParametersAndCreateActions, so it stays null after the file-only
        /// constructor; CheckIfActionCanExecute and GetPosInStageCoordinates both read it.
        /// </summary>
        private Environment Environment = null;

        /// <summary>
        /// Start and size of the coarse bottom-camera autofocus range, passed as the first two
        /// arguments of FindPeakIndexBySweep for the probe offset measurement.
        /// </summary>
        private double startRangeAutofocusMiliAmp = -45;
        private double rangeSizeAutofocusMiliAmp = 60;

        /// <summary>
        /// Coarse autofocus start and range size for the top camera, used by the chamber snapshot
        /// sweep.
        /// </summary>
        private double startRangeAutofocusMiliAmpTopCam = -180;
        private double rangeSizeAutofocusMiliAmpTopCam = 80;

        #region Printing functions to share between components

        /// <summary>
        /// Supplies the rotation that GetPosInStageCoordinates uses to turn chamber-relative
        /// offsets into stage coordinates.
        /// </summary>
        Telvanex.Classes.FunctionsToShareBetweenComponents functions = new FunctionsToShareBetweenComponents();

        #endregion

        /// <summary>
        /// Creates action print job and reading and setting the parameters
        /// </summary>
        /// <param name="env"></param>
        /// <param name="sourceFilePath">The file path to be printed.</param>
        /// <param name="exportDirectory">The directory for auxiliary files.</param>
        /// <param name="settings">The 3D printer settings.</param>
        public ActionPrintJob(Environment env, string sourceFilePath, PrintingParametersModel printingParametersModel, string exportDirectory, Printer3DSettingsV1 settings, BackgroundLogger backgroundLogger = null)
        : base(sourceFilePath, exportDirectory, ProcessTypeEnum.PrintingProcess, LogFactory.GetLogger(typeof(ActionPrintJob)))
        {
            VersionNumber = 1;
            BackgroundLogger = backgroundLogger;
            // Builds ActionToPerform here, at construction. A bad parameter does not throw out of
            // the constructor; callers must check ParametersLoadSuccess.
            ReadActionParametersAndCreateActions(env, sourceFilePath, printingParametersModel, settings); //Reading parameters
        }

        /// <summary>
        /// Only deserializes the parameter model from JSON. No environment is stored and
        /// ActionToPerform stays null, so this instance is good only for model-based members such
        /// as CreatePrintingParametersVM.
        /// </summary>
        public ActionPrintJob(string sourceFilePath, string exportDirectory, Printer3DSettingsV1 settings)
        : base(sourceFilePath, exportDirectory, ProcessTypeEnum.PrintingProcess, LogFactory.GetLogger(typeof(ActionPrintJob)))
        {
            VersionNumber = 1;

            var json = System.IO.File.ReadAllText(sourceFilePath);

            // create the printingParametersModel
            printingParametersModel = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintingParametersModel>(json);
        }

        /// <summary>
        /// Main action to perform
        /// </summary>
        public Func<CancellationToken, bool> ActionToPerform { get; set; }

        /// <summary>
        /// Generates the appropriate action for "Wait"/"Temperature"/"TargetWell"/"ProbeOffset"/"ChamberSnapshot" from the parameters, validates values
        /// </summary>
        /// <param name="sourceFilePath">The file path to be printed.</param>
        private void ReadActionParametersAndCreateActions(Environment environment, string sourceFilePath, PrintingParametersModel printingParametersM, Printer3DSettingsV1 settings)
        {
            // Stored before any branch runs, because the chamber snapshot branch calls
            // GetPosInStageCoordinates, which reads this field.
            Environment = environment;

            Telvanex.Worktable.Worktable worktable = this.Environment.Worktable;

            try
            {
                this.printingParametersModel = printingParametersM;

                // The branches are tried in a fixed order (wait, probe offset well, target well,
                // temperature, chamber snapshot), and only the first parameter that is present
                // defines the action. Any others in the same file are ignored.
                if (this.printingParametersModel.WaitMilliseconds.HasValue)
                {
                    // Read value - compute and validate
                    var parameterMilliseconds = Telvanex.Shared.Units.Time.FromMilliseconds(this.printingParametersModel.WaitMilliseconds.Value);
                    // The range check runs at load time, so an out-of-range value means no action
                    // is created. The catch block then reports it.
                    if (!Printer3DSettingsV1.WaitTimeRange.IsWithinRange(parameterMilliseconds))
                    {
                        throw new Exception($"The value of {nameof(printingParametersModel.WaitMilliseconds)} of {parameterMilliseconds} is outside valid range of {Printer3DSettingsV1.WaitTimeRange}.");
                    }

                    // Define action
                    ActionToPerform = (CancellationToken ct) =>
                    {
                        int waitMilliseconds = (int)parameterMilliseconds.ToMilliseconds(); //Reading the time value from action
                        const int waitCheckPeriodMilliseconds = 100; //How long to wait between each check whether cancellation has been requested
                        int elapsedMilliseconds = 0;
                        // Cancellation is checked before each sleep, so a cancel is noticed within
                        // about 100 ms.
                        while (elapsedMilliseconds < waitMilliseconds)
                        {
                            if (ct.IsCancellationRequested)
                                return false;

                            // The last sleep is shortened to the remaining time. For 250 ms the
                            // loop sleeps 100, 100 and 50 ms while elapsed goes 100, 200, 300, and
                            // then the loop exits.
                            Thread.Sleep(Math.Min(waitCheckPeriodMilliseconds, waitMilliseconds - elapsedMilliseconds));
                            elapsedMilliseconds += waitCheckPeriodMilliseconds;
                        }
                        return true;
                    };
                }
                else if (this.printingParametersModel.ProbeOffsetMeasurementTargetWellName != null)
                {
                    string probeOffsetMeasurementTargetWellName = this.printingParametersModel.ProbeOffsetMeasurementTargetWellName; // Reading in the Name from action
                    // Well names are looked up among the wash wells of the right-hand plate, which
                    // must report itself as a 12-well plate.
                    if (!environment.Worktable.RightPlate.Is12WellPlate)
                        throw new Exception("The loaded plate is not a 12-well plate");

                    bool wellFound = false;
                    // Define action
                    // This actions requires to use the bottom camera (at 20x) and generates an output in the Logs folder
                    // Serve only for testing and determining an accurate FFFD XYZ-probe offset reference position
                    var plate = environment.Worktable.RightPlate as UserPlate; //Current Plate as well position reference
                    // The loop does not stop at a match. If several wells share the name, the
                    // action built for the last one replaces the earlier ones.
                    foreach (var w in (plate.WashWellSet as WashWellCollection))
                    {
                        if (w.UIName == probeOffsetMeasurementTargetWellName)
                        {
                            var wellPlatePos = w.WashPosition;
                            // The absolute well position is fixed when the action is built, not
                            // when it runs.
                            var wellPosition = environment.Worktable.GetAbsolutePosition(plate, wellPlatePos); // Calculated as absolute value
                            ActionToPerform = (CancellationToken ct) => // upper bound function of the action class
                            {
                                if (ct.IsCancellationRequested)
                                    return false;

                                // The bot lock is held only while moving, and cancellation is
                                // checked between moves. Autofocus and image analysis below run
                                // after the lock is released.
                                using (environment.EnvironmentModel.Bot.Lock())
                                {
                                    if (ct.IsCancellationRequested) 
                                        return false;

                                    // The tip goes up to travel height before the XY move, then
                                    // down to content height afterwards.
                                    BotChauffeur.ToTravelHeight(environment.EnvironmentModel.Bot, environment.Worktable);
                                    if (ct.IsCancellationRequested) 
                                        return false;

                                    // Set tip to well position at content height
                                    BotChauffeur.TipToXYUsingBottomCameraPosition(environment.EnvironmentModel.Bot, environment.Worktable, wellPosition);
                                    if (ct.IsCancellationRequested) 
                                        return false;

                                    BotChauffeur.ToContentHeightBottomCameraCoordinates(environment.EnvironmentModel.Bot, environment.Worktable);
                                }
                                bool keepRunning = true;

                                // Using Brightness change
                                Pos2D probeCenter = new Pos2D();
                                int ImageNumber = 10;
                                // Coarse bottom-camera sweep of 10 images using brightness change.
                                // Its result feeds the fine pass on the next line.
                                var result = environment.ImageProcessingClass.FindPeakIndexBySweep(startRangeAutofocusMiliAmp, rangeSizeAutofocusMiliAmp, ImageNumber, SharpnessAlgorithm.BrightnessChange, ref keepRunning);
                                // Fine pass built from the coarse result: from Item2 - Item3 to
                                // Item2 + Item3 with Item3 * 2 images. For example, Item2 = -20
                                // and Item3 = 5 give -25, -15 and 10. keepRunning is passed by
                                // ref, so a value set by the first pass carries into this one.
                                environment.ImageProcessingClass.FindPeakIndex(result.Item2 - result.Item3, result.Item2 + result.Item3, result.Item3 * 2, SharpnessAlgorithm.BrightnessChange, ref keepRunning);

                                // Needs to be at content height

                                // find center and set estimated tip center
                                Pos2D calculatedProbeOffset = new Pos2D();
                                Pos2D countedPositionPlate = new Pos2D();
                                // Offsets are logged only when a probe center is found. The action
                                // still returns true when none is found.
                                if (environment.ImageProcessingClass.FindProbeCenter(ref probeCenter, out calculatedProbeOffset, out countedPositionPlate))
                                {

                                    Pos2D originXY = environment.Worktable.ProbeCoordinates.Origin;
                                    // The probe coordinate origin expressed in stage coordinates
                                    // is the offset the settings currently hold; it is compared
                                    // with the offset computed from the image.
                                    Pos2D measuredPosition = originXY.To(environment.Worktable.StageCoordinates);
                                    // All four values are written in micrometres with three
                                    // decimals and the invariant culture, so the log and the CSV
                                    // line use '.' whatever the system locale.
                                    var measuredX = measuredPosition.X.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture);
                                    var measuredY = measuredPosition.Y.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture);
                                    var calculatedX = calculatedProbeOffset.X.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture);
                                    var calculatedY = calculatedProbeOffset.Y.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture);
                                    logger.Info($"Current probe offset (settings file): {measuredX} um, {measuredY} um. Calculated probe offset: {calculatedX} um, {calculatedY} um");
                                    if (BackgroundLogger != null)
                                        BackgroundLogger.Append($"{DateTime.Now}, {measuredX}, {measuredY}, {calculatedX}, {calculatedY}");
                                }
                                return true;
                            };
                            wellFound = true;
                        }
                    }
                    // No action is created when no wash well has the requested name.
                    if (!wellFound)
                        throw new Exception($"The value of {nameof(printingParametersModel.TargetWellName)} of {probeOffsetMeasurementTargetWellName} is invalid.");
                }
                else if (this.printingParametersModel.TargetWellName != null)
                {
                    string TargetWellName = this.printingParametersModel.TargetWellName; // Reading in the Name from action
                    if (!environment.Worktable.RightPlate.Is12WellPlate)
                        throw new Exception("The loaded plate is not a 12-well plate");

                    bool wellFound = false;
                    // Define action
                    var plate = environment.Worktable.RightPlate as UserPlate; //Current Plate as well position reference
                    foreach (var w in (plate.WashWellSet as WashWellCollection))
                    {
                        if (w.UIName == TargetWellName)
                        {
                            var wellPlatePos = w.WashPosition;
                            var wellPosition = environment.Worktable.GetAbsolutePosition(plate, wellPlatePos); // Calculated as absolute value
                            // Same motion as the probe offset measurement (travel height, XY over
                            // the well, content height) with no imaging. It returns true once the
                            // tip is in place.
                            ActionToPerform = (CancellationToken ct) => // upper bound function of the action class
                            {
                                if (ct.IsCancellationRequested)
                                    return false;

                                using (environment.EnvironmentModel.Bot.Lock())
                                {
                                    if (ct.IsCancellationRequested)
                                        return false;

                                    BotChauffeur.ToTravelHeight(environment.EnvironmentModel.Bot, environment.Worktable);
                                    if (ct.IsCancellationRequested)
                                        return false;

                                    // Set tip to well position at content height
                                    BotChauffeur.TipToXYUsingBottomCameraPosition(environment.EnvironmentModel.Bot, environment.Worktable, wellPosition);
                                    if (ct.IsCancellationRequested)
                                        return false;

                                    BotChauffeur.ToContentHeightBottomCameraCoordinates(environment.EnvironmentModel.Bot, environment.Worktable);
                                }
                                return true;
                            };
                            wellFound = true;
                        }
                    }
                    if (!wellFound)
                        throw new Exception($"The value of {nameof(printingParametersModel.TargetWellName)} of {TargetWellName} is invalid.");
                }

                else if (this.printingParametersModel.TemperatureTargetValue.HasValue)
                {
                    // The controller must be present when the job is loaded; otherwise creating
                    // the action fails.
                    if (environment.TemperatureControllerToolVM.IsTCPresent)
                    {
                        var parameterCelsius = Telvanex.Shared.Units.Temperature.FromCelsius(this.printingParametersModel.TemperatureTargetValue.Value);
                        if (!environment.Settings.ChamberSettings.TemperatureSetpointRange.IsWithinRange(parameterCelsius))
                        {
                            throw new Exception($"The value of {nameof(printingParametersModel.TemperatureTargetValue)} of {parameterCelsius} is outside valid range of {environment.Settings.ChamberSettings.TemperatureSetpointRange}.");
                        }

                        // Define action
                        ActionToPerform = (CancellationToken ct) =>
                        {
                            if (ct.IsCancellationRequested)
                                return false;

                            // Only sets the setpoint and returns at once; the action does not wait
                            // for the chamber to reach the temperature.
                            environment.TemperatureControllerToolVM.TemperatureSetpointCelsius = (float)parameterCelsius.ToCelsius();
                            return true;
                        };
                    }
                    else
                    {
                        throw new Exception("The temperature controller is not connected.");
                    }
                }
                else if (this.printingParametersModel.SCTargetPositionChamberSnapshot != null)
                {
                    //Check whether the plate is indeed 
                    if (!environment.Worktable.LeftPlate.IsPrintingChamberPlate)
                    {
                        // The snapshot offset is measured from the substrate origin, so a printing
                        // chamber plate must be loaded in the left position.
                        throw new Exception("The loaded plate is not a printing chamber plate");
                    }

                    // Implementation is based on the reference of DEV_0_0 which moves the stages by corresponding value
                    // X-Positioning depence on WELL-X-Axis
                    // Y-Positioning depence on WELL-Y-Axis

                    var targetPositionInChamberSnapshot = new Vector2D(
                        Length.FromMicrometer(printingParametersModel.SCTargetPositionChamberSnapshot.X),
                        Length.FromMicrometer(printingParametersModel.SCTargetPositionChamberSnapshot.Y));
                    // The target is turned into stage coordinates at load time, using the
                    // substrate origin and angle as they are at that moment.
                    var positionToTravel = GetPosInStageCoordinates(targetPositionInChamberSnapshot, worktable.AngleSetInStageControl);

                    // Define action
                    ActionToPerform = (CancellationToken ct) => //Check for concurrency with cameras and so on
                    {
                        // Switches to the top camera before taking the bot lock, so the camera is
                        // ready for the autofocus after the move.
                        environment.InstrumentController.ToTopCam();
                        if (ct.IsCancellationRequested)
                            return false;

                        using (environment.EnvironmentModel.Bot.Lock())
                        {
                            if (ct.IsCancellationRequested)
                                return false;

                            BotChauffeur.ToTravelHeight(environment.EnvironmentModel.Bot, environment.Worktable);
                            if (ct.IsCancellationRequested)
                                return false;

                            // Set tip to well position at content height
                            BotChauffeur.TipToXYUsingTopCameraPosition(environment.EnvironmentModel.Bot, environment.Worktable, positionToTravel);
                        }

                        Thread.Sleep(300); //Wait to settle, required for good image sharpness

                        bool keepRunning = true;
                        int ImageNumber = 16;
                        // Coarse top-camera sweep of 16 images using the Tenengrad measure,
                        // followed by the same fine pass around the peak as the probe measurement.
                        var result = environment.ImageProcessingClass.FindPeakIndexBySweep(startRangeAutofocusMiliAmpTopCam, rangeSizeAutofocusMiliAmpTopCam, ImageNumber, SharpnessAlgorithm.Tenengrad, ref keepRunning);
                        environment.ImageProcessingClass.FindPeakIndex(result.Item2 - result.Item3, result.Item2 + result.Item3, result.Item3 * 2, SharpnessAlgorithm.Tenengrad, ref keepRunning);

                        // Exporting the Screenshot
                        TakeScreenshotVideoView(environment);
                      
                        // Returns true after the screenshot export. Cancellation is not checked
                        // after the bot lock is released.
                        return true;
                    };
                }
                else
                {
                    // Reached when none of the five parameters is set; this also goes through the
                    // catch block below.
                    throw new Exception("No valid action parameter was found in " + sourceFilePath);
                }

                // Set only after a branch has built its action, so any exception above leaves it
                // false.
                ParametersLoadSuccess = true;
            }
            catch (Exception e)
            {
                // Dispatcher.Invoke runs the dialog on the UI thread and returns only when that
                // delegate has finished, because loading may happen on a worker thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => { // Invoke - performes an action across threads (here we jump between UI and process threads)
                    CustomMessageBox.Show("Warning", "Failed to create an action \n" + e.ToString(), MessageBoxButton.OK, CustomMessageBoxImage.Warning);
                });
                logger.Warn("Failed to create an action: " + e.ToString());
            }
        }

        /// <summary>
        /// Saves screenshots of TopCam view to Substrate logs using <see cref="Environment"/>.
        /// </summary>
        /// <param name="e">Environment</param>
        private void TakeScreenshotVideoView(Environment e)
        {
            // Images go to the export directory under "Substrate logs", in a folder for the
            // current substrate. The file name prefix also carries the substrate name.
            string destinationFolder = Path.Combine(e.Settings.SystemSettings.BaseExportDirectory, "Substrate logs", e.SubstrateName);
            var FileNamePrefix = "Snapshot_AJ_" + e.SubstrateName;
            Telvanex.Shared.Classes.SharedFunctions.ExportImageAction(e.VideoControlVM.TakeImageVideoView, destinationFolder, FileNamePrefix);
        }

        /// <summary>
        /// Returns (false, reason) only for a target-well job whose environment is known and whose
        /// right plate is not a 12-well plate. Every other case, including a job built without an
        /// environment, returns (true, "").
        /// </summary>
        public Tuple<bool, string> CheckIfActionCanExecute()
        {
            if (printingParametersModel.TargetWellName != null)
            {
                if (this.Environment != null)
                {
                    if (!this.Environment.Worktable.RightPlate.Is12WellPlate)
                        return new Tuple<bool, string>(false, "12-well plate is not loaded");
                }
            }
            return new Tuple<bool, string>(true, "");
        }


        /// <summary>
        /// Setting of action parameters in GUI.
        /// </summary>
        /// <returns> A <see cref="PrintingParametersVM"/> based on the loaded action parameters.</returns>
        public override PrintingParametersVM CreatePrintingParametersVM()
        {
            // Checks the target well first, an order that differs from the one used when building
            // the action. Only one field of the view model is filled.
            if (printingParametersModel.TargetWellName != null)
            {
                return new PrintingParametersVM { TargetWellName = printingParametersModel.TargetWellName };
            }
            else if (printingParametersModel.WaitMilliseconds.HasValue)
            {
                return new PrintingParametersVM { WaitMilliseconds = printingParametersModel.WaitMilliseconds.ToString() };
            }
            else if (printingParametersModel.TemperatureTargetValue.HasValue)
            {
                return new PrintingParametersVM { TemperatureTargetValue = printingParametersModel.TemperatureTargetValue.ToString() };
            }
            else if (printingParametersModel.ProbeOffsetMeasurementTargetWellName != null)
            {
                return new PrintingParametersVM { ProbeOffsetMeasurementTargetWellName = printingParametersModel.ProbeOffsetMeasurementTargetWellName.ToString() };
            }
            else if (printingParametersModel.SCTargetPositionChamberSnapshot != null)
            {
                var snapshotTargetPosition = printingParametersModel.SCTargetPositionChamberSnapshot;
                return new PrintingParametersVM
                {
                    SCTargetPositionChamberSnapshot = String.Format(CultureInfo.InvariantCulture, "{0:F0} µm, {1:F0} µm", snapshotTargetPosition.X, snapshotTargetPosition.Y),
                };
            }
            // An empty view model when no parameter is set.
            return new PrintingParametersVM();
        }
        /// <summary>
        /// Rotates the chamber-relative offset about the zero vector by the substrate angle, then
        /// adds the substrate origin. With a zero angle, an offset of (100, 200) µm and an origin
        /// at (5000, 3000) µm give (5100, 3200). Needs Environment, so it fails after the file-only
        /// constructor.
        /// </summary>
        public Pos2D GetPosInStageCoordinates(Vector2D startPosition, Angle angle)
        {
            Vector2D lowerLeftCorner = Environment.Worktable.GetSubstrateOriginInStage(); //Pos2D
            Pos2D relativePosition = functions.Rotate(startPosition.X.ToMicrometer(), startPosition.Y.ToMicrometer(), Vector2D.Zero, angle, Environment.Worktable.StageCoordinates);

            return new Pos2D(lowerLeftCorner.X + relativePosition.X, lowerLeftCorner.Y + relativePosition.Y, Environment.Worktable.StageCoordinates);
        }

        /// <summary>
        /// A parameter step has nothing to finalize after printing.
        /// </summary>
        public override void FinalizeJob(DateTime printStart)
        {
        }

        public class ActionParameters
        {
            public Pos2D WellPosition { get; set; }
        }
    }
}
