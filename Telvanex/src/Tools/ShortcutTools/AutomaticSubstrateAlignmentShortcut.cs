/*
 * Runs automatic rotational alignment of a substrate from two markers listed in a shared substrate
 * features file. Each time the file data is shared, its marker rows are parsed into listOfMarkers
 * and the start button can become enabled. A click starts one background run: it checks the plate
 * and markers, then finds markers "4" and "1" with the top camera by searching a nine-point grid
 * around each listed position with grayscale template detection. It then converts the found
 * positions to substrate coordinates, derives the rotation angle from the vector between them,
 * hands that to the stage control view model, and moves the camera back to marker "4". All steps
 * share one cancellation token, renewed per run and cancelled by the second button, and an
 * interlocked flag keeps runs from overlapping. CreateControl must run before file data is shared
 * or IsShortcutEnabled is called, since both write the start button.
 */
using Telvanex.Actions.InitializeHardware;
using Telvanex.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools.ShortcutTools
{
    /// <summary>
    /// Implements IShortcutTool by building its own button panel in CreateControl, using the
    /// BaseShortcut helpers for the buttons, tool tip lines and docking.
    /// </summary>
    internal class AutomaticSubstrateAlignmentShortcut : BaseShortcut, IShortcutTool
    {
        /// <summary>
        /// Root DockPanel returned by CreateControl; the stack of both buttons is docked to its
        /// top.
        /// </summary>
        private DockPanel panel;
        private readonly ILog logger;
        /// <summary>
        /// Gives access to the instrument controller, tool pool, worktable, environment model and
        /// device manager used at every step of a run.
        /// </summary>
        private IRequiredByShortcuts requiredByShortcuts;
        /// <summary>
        /// Markers parsed from the latest shared features file as (id, position in micrometres);
        /// cleared and refilled on each share and read by GetAlignmentMarker. Ids stay as trimmed
        /// text, so duplicates can occur and the first one wins at lookup.
        /// </summary>
        private List<(string id, Pos2D pos)> listOfMarkers = new();
        /// <summary>
        /// Source of the current run's token; replaced at the start of each run, so a cancel from
        /// an earlier run or an idle click does not carry over, and cancelled by the cancel button.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Copied from cancellationTokenSource at run start and checked between moves, waits,
        /// autofocus and alignment steps; before the first run it is a default token, which can
        /// never be cancelled.
        /// </summary>
        private CancellationToken cancellationTokenMeasureAngle = new CancellationToken();
        /// <summary>
        /// 0 when idle, 1 while a run is active; changed only through Interlocked, so two quick
        /// clicks start at most one run.
        /// </summary>
        private int isAlignmentRunning;
        /// <summary>
        /// Used only when DetectMarker is asked to autofocus before searching.
        /// </summary>
        private AutofocusShortcut autofocusShortcut;

        /// <summary>
        /// Substrate feature markers used for automatic alignment. Alignment is only possible when
        /// markers 4 and 1 are both available.
        /// </summary>
        private const string FirstAlignmentMarkerId = "4";
        private const string SecondAlignmentMarkerId = "1";


        // Additional controls
        private Button ISAbtn;
        /// <summary>
        /// ISAbtn starts a run; CSAbtn cancels it and is visible only while a run is active.
        /// </summary>
        private Button CSAbtn;

        /// <summary>
        /// Creates an initial cancellation source so the cancel button has a target before any run,
        /// and subscribes to the features file share at once; because that handler writes ISAbtn,
        /// CreateControl has to run before the first share arrives.
        /// </summary>
        public AutomaticSubstrateAlignmentShortcut(IRequiredByShortcuts requiredByShortcuts, AutofocusShortcut autofocusShort)
        {
            this.requiredByShortcuts = requiredByShortcuts;
            this.logger = LogFactory.GetLogger(typeof(AutomaticSubstrateAlignmentShortcut));
            this.cancellationTokenSource = new CancellationTokenSource();
            this.autofocusShortcut = autofocusShort;

            // Subscribe to substrate features file updates
            requiredByShortcuts.EnvironmentModel.FunctionsSharedBetweenComponents.ShareFileDataForSubstrateFeatures += GetFileDataForSubstrateFeatures;
        }

        public void ExecuteOnFirstOpening()
        {
            // No specific initialization needed on first opening
        }

        /// <summary>
        /// Called whenever the substrate features file data is shared.
        /// Collects all markers defined in the <see cref="SubstrateFeaturesShortcut"/> header-based format
        /// and enables the automatic alignment button when markers are available.
        /// </summary>
        private void GetFileDataForSubstrateFeatures(string[] fileData, Worktable.Worktable worktable)
        {
            // An empty file, or one whose first line is not a features header, clears the markers
            // and disables the start button, so markers from an earlier file cannot be used.
            if (fileData.Length == 0 || !SubstrateFeaturesShortcut.IsFeaturesHeader(fileData[0]))
            {
                listOfMarkers.Clear();
                ISAbtn.IsEnabled = false;
                return;
            }

            // Each share rebuilds the list from scratch; row 0 is the header, so the loop starts
            // at index 1.
            listOfMarkers.Clear();
            for (int i = 1; i < fileData.Length; i++)
            {
                // Rows are split on commas with no quoting, so a marker row needs exactly four
                // fields: type, id, x, y. For example, "Marker, 4, 1200.5, -300" gives id "4" at
                // (1200.5 µm, -300 µm). Rows of any other type or field count are ignored.
                string[] trimmed = fileData[i].Split(',');

                // The type column is trimmed and lower-cased before comparing, so "MARKER" and "
                // marker" both match.
                if (trimmed.Length == 4 && trimmed[0].ToLower().Trim() == "marker")
                {
                    string markerId = trimmed[1].Trim();

                    // The coordinates are read as micrometres in stage coordinates, with the
                    // invariant culture. A row whose x or y is not a number is skipped, as the
                    // substrate features panel does.
                    if (!double.TryParse(trimmed[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double x)
                        || !double.TryParse(trimmed[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double y))
                    {
                        continue;
                    }
                    // Positions are tagged with the worktable's stage coordinate system;
                    // DetectMarker later adds its search offsets in this same system.
                    Pos2D markerPosition = new Pos2D(
                        Length.FromMicrometer(x),
                        Length.FromMicrometer(y),
                        worktable.StageCoordinates);

                    listOfMarkers.Add((markerId, markerPosition));
                }
            }

            // This branch only enables the button. A valid header followed by no parseable marker
            // rows leaves the list empty and the button's state as it was, and a run then stops in
            // ValidatePrerequisites with "none" listed.
            if (listOfMarkers.Count > 0)
            {
                ISAbtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds the two buttons, their tool tips and the panel; it must run before file data is
        /// shared or IsShortcutEnabled is called, since those write ISAbtn.
        /// </summary>
        public UIElement CreateControl()
        {
            // Create the buttons
            ISAbtn = CreateShortcutButton("Initiate Substrate Alignment");
            CSAbtn = CreateShortcutButton("Cancel Substrate Alignment");

            // Register a single Click handler per button
            ISAbtn.Click += Btn_Click;
            // Each button gets one Click handler here: start runs Btn_Click and cancel runs
            // Btn2_Click.
            CSAbtn.Click += Btn2_Click;

            // Set horizontal and vertical content alignment for the buttons
            ISAbtn.HorizontalContentAlignment = HorizontalAlignment.Center;
            ISAbtn.VerticalContentAlignment = VerticalAlignment.Center;
            CSAbtn.HorizontalContentAlignment = HorizontalAlignment.Center;
            CSAbtn.VerticalContentAlignment = VerticalAlignment.Center;

            // Initial tool tip for the enabled state; the IsEnabledChanged handler below replaces
            // it each time the enabled state flips.
            ToolTip toolTip = new ToolTip();
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical
            };
            stackPanel.Children.Add(CreateToolTipLine("Initiate automatic substrate alignment"));
            toolTip.Content = stackPanel;
            ISAbtn.ToolTip = toolTip;

            requiredByShortcuts.InstrumentController.CameraChanged += InstrumentController_CameraChanged;

            panel = new DockPanel();

            // Keeps the tool tip in step with the enabled state: enabled shows the start hint,
            // disabled shows the disabled explanation. It fires for every change, whether it comes
            // from the features file handler or from IsShortcutEnabled.
            ISAbtn.IsEnabledChanged += (s, e) =>
            {
                if (ISAbtn.IsEnabled)
                {
                    ToolTip toolTip = new ToolTip();
                    StackPanel stackPanel = new StackPanel
                    {
                        Orientation = Orientation.Vertical
                    };
                    stackPanel.Children.Add(CreateToolTipLine("Initiate automatic substrate alignment"));
                    toolTip.Content = stackPanel;
                    ISAbtn.ToolTip = toolTip;
                }
                else
                {
                    ToolTip toolTip = new ToolTip();
                    StackPanel stackPanel = new StackPanel
                    {
                        Orientation = Orientation.Vertical
                    };
                    stackPanel.Children.Add(CreateToolTipLine("Disabled when the top camera is inactive."));
                    toolTip.Content = stackPanel;
                    ISAbtn.ToolTip = toolTip;
                }
            };

            StackPanel buttonPanel = new StackPanel();
            // Hidden, not Collapsed, keeps the cancel button's layout space reserved, so the panel
            // does not change height when a run shows it.
            CSAbtn.Visibility = Visibility.Hidden;
            buttonPanel.Children.Add(ISAbtn);
            buttonPanel.Children.Add(CSAbtn);

            // Without this, WPF shows no tool tip on a disabled button, and the disabled
            // explanation would never appear.
            ToolTipService.SetShowOnDisabled(ISAbtn, true);

            // The panel is a plain DockPanel rather than one from CreateDockPanel, so it has no
            // black bottom border.
            DockChildControl(panel, buttonPanel);

            return panel;
        }

        /// <summary>
        /// Handler for the cancel button.
        /// </summary>
        private void Btn2_Click(object sender, RoutedEventArgs e)
        {
            // Cancels whichever source is current. A running task sees this at its next
            // cancellation check. A click while idle cancels a source that the next run replaces
            // anyway.
            cancellationTokenSource.Cancel();
        }

        private void InstrumentController_CameraChanged(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Safely alters the visibility of a UI button on the UI thread
        /// </summary>
        /// <param name="btn">The button to modify</param>
        /// <param name="isVisible">True to make visible, false to hide</param>
        private void AlterVisibilityOfButton(Button btn, bool isVisible)
        {
            // Called from the background run, so the change is sent to the UI thread with a
            // blocking Invoke; the run continues only once it has been applied.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (isVisible)
                {
                    btn.Visibility = Visibility.Visible;
                }
                else
                {
                    btn.Visibility = Visibility.Hidden;
                }
            });
        }

        /// <summary>
        /// Gets the position of the alignment marker with the given id from the substrate feature markers.
        /// Throws if the marker is missing from the features file.
        /// </summary>
        private Pos2D GetAlignmentMarker(string markerId)
        {
            // Linear search with an ordinal, case-insensitive match; with duplicate ids, the first
            // matching row in the file wins.
            foreach ((string id, Pos2D pos) in listOfMarkers)
            {
                if (string.Equals(id, markerId, StringComparison.OrdinalIgnoreCase))
                {
                    return pos;
                }
            }

            // The error lists the ids that were found, e.g. "2, 3", or "none" for an empty list,
            // so the user can see which required marker is missing.
            string availableIds = listOfMarkers.Count == 0
                ? "none"
                : string.Join(", ", listOfMarkers.ConvertAll(marker => marker.id));
            throw new InvalidOperationException(
                $"The substrate features file contains no marker with Id '{markerId}'. " +
                $"Alignment needs markers '{FirstAlignmentMarkerId}' and '{SecondAlignmentMarkerId}'; the file contains: {availableIds}.");
        }

        /// <summary>
        /// Move Cam to specific absolute position in substrate coordinates
        /// </summary>
        /// <param name="positionInSubstrateCoord"></param>
        /// <returns></returns>
        private System.Tuple<bool, Pos2D> moveCamToPos(Telvanex.Shared.Units.Pos2D positionInSubstrateCoord)
        {
            // Selects the top camera and reinitialises stage control before every move, so each
            // call can be used on its own.
            requiredByShortcuts.InstrumentController.ToCam(CameraPositions.Top);
            Pos2D endPosition;
            requiredByShortcuts.ToolPool.TryGetTool<StageControlTool>(out StageControlTool stageControlTool);
            stageControlTool.StageControlVM.InitStageControl();
            // On a failed move this returns false together with the reported end position;
            // DetectMarker then skips that search position or aborts autofocus, instead of this
            // method throwing.
            if (!stageControlTool.StageControlVM.MoveToSubstrateCoordinate(positionInSubstrateCoord, out endPosition))
            {
                return new System.Tuple<bool, Pos2D>(false, endPosition);
            }
            return new System.Tuple<bool, Pos2D>(true, endPosition);
        }

        /// <summary>
        /// Calculates the angle between two positions (vector: Start -> End) for substrate alignment.
        ///<br></br> Based on the relative vector between two marker positions.
        /// </summary>
        /// <param name="startPosition"></param>
        /// <param name="endPosition"></param>
        /// <exception cref="ArgumentNullException"></exception>
        protected Angle CalculateAngle(Telvanex.Shared.Units.Pos2D startPosition, Telvanex.Shared.Units.Pos2D endPosition)
        {
            if (startPosition.Equals(null))
            {
                throw new ArgumentNullException(nameof(startPosition), "Start marker position cannot be null");
            }

            if (endPosition.Equals(null))
            {
                throw new ArgumentNullException(nameof(endPosition), "End marker position cannot be null");
            }

            // Calculate difference between start and end position -> relative vector (e.g. rotation of the substrate coordinates)
            var deltaX = endPosition.X.ToMicrometer() - startPosition.X.ToMicrometer();
            var deltaY = endPosition.Y.ToMicrometer() - startPosition.Y.ToMicrometer();

            var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            const double minDistanceMicrometer = 500;

            // Pairs less than 500 µm apart are rejected with an InvalidOperationException, which
            // Btn_Click reports as "Invalid Operation"; e.g. markers 300 µm apart fail here.
            if (distance < minDistanceMicrometer)
            {
                throw new InvalidOperationException(
                    $"Markers are too close together ({distance:F2} µm). " +
                    $"Minimum distance required: {minDistanceMicrometer} µm.");
            }

            // The dominant axis decides how tilt is measured: against the X axis when |deltaX| is
            // larger, otherwise against the Y axis. Equal magnitudes take the Y branch, and either
            // way the result lies within ±45°.
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                // When the markers run toward negative X, the vector is reversed first, so the
                // angle does not come out near 180°. For example, start (20000, 100) and end (0,
                // 0) give the same 0.29° as the forward order.
                if (startPosition.X.ToMicrometer() > endPosition.X.ToMicrometer())
                {
                    return CalculateAngleWithOppositePoints(startPosition, endPosition);
                }
                // Example: deltaX 20000 and deltaY 100 give atan2(100, 20000) ≈ 0.005 rad ≈ 0.29°.
                return Angle.FromRadians(Math.Atan2(deltaY, deltaX));
            }
            else
            {
                if (startPosition.Y.ToMicrometer() > endPosition.Y.ToMicrometer())
                {
                    return CalculateAngleWithOppositePoints(startPosition, endPosition);
                }
                // Example: deltaX 100 and deltaY 20000 give -atan2(100, 20000) ≈ -0.29°, so a line
                // leaning toward +X as it rises in Y yields a negative angle.
                return Angle.FromRadians(-Math.Atan2(deltaX, deltaY)); 
            } 
        }

        /// <summary>
        /// Calculates the angle for markers whose order along the dominant axis is reversed (vector: End -> Start).
        /// </summary>
        /// <param name="startPosition"></param>
        /// <param name="endPosition"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        protected Angle CalculateAngleWithOppositePoints(Telvanex.Shared.Units.Pos2D startPosition, Telvanex.Shared.Units.Pos2D endPosition)
        {
            if (startPosition.Equals(null))
            {
                throw new ArgumentNullException(nameof(startPosition), "Start marker position cannot be null");
            }

            if (endPosition.Equals(null))
            {
                throw new ArgumentNullException(nameof(endPosition), "End marker position cannot be null");
            }

            // Uses the End -> Start vector, so when called from CalculateAngle the dominant
            // component becomes positive; the absolute deltas, and with them the chosen axis, stay
            // the same.
            var deltaX = startPosition.X.ToMicrometer() - endPosition.X.ToMicrometer();
            var deltaY = startPosition.Y.ToMicrometer() - endPosition.Y.ToMicrometer();

            // Same axis rule as CalculateAngle. For example, start (0, 20000) and end (100, 0)
            // give deltaX -100 and deltaY 20000, so -atan2(-100, 20000) ≈ +0.29°.
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                return Angle.FromRadians(Math.Atan2(deltaY, deltaX));
            }
            else
            {
                return Angle.FromRadians(-Math.Atan2(deltaX, deltaY));
            }
        }

        /// <summary>
        /// Handles the Click event for the automatic substrate alignment button.
        /// </summary>
        /// <param name="sender">The source of the event</param>
        /// <param name="e">Event arguments containing information about the routed event</param>
        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            // Atomically sets the flag from 0 to 1; if it was already 1, a run is active and this
            // click is ignored without any message.
            if (Interlocked.CompareExchange(ref isAlignmentRunning, 1, 0) != 0)
            {
                return;
            }
            // The run goes to the thread pool so the UI stays responsive; every UI change inside
            // it goes through the dispatcher.
            Task.Run(() =>
            {
                try
                {
                    // Cancel is shown for the whole run and hidden again in finally, whatever the
                    // outcome.
                    AlterVisibilityOfButton(CSAbtn, true);
                    requiredByShortcuts.InstrumentController.ToTopCam();
                    // A fresh source is made for each run. The token must be copied into
                    // cancellationTokenMeasureAngle after the swap, because every cancellation
                    // check reads that field.
                    Interlocked.Exchange(ref cancellationTokenSource, new CancellationTokenSource());
                    cancellationTokenMeasureAngle = cancellationTokenSource.Token;

                    ExecuteSubstrateAlignment();
                }
                catch (OperationCanceledException)
                {
                    // Reached through the ThrowIfCancellationRequested checks placed after waits,
                    // autofocus and each alignment step.
                    logger.Info("Automatic substrate alignment was cancelled by user");
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        CustomMessageBox.Show("Information", "The substrate alignment process was cancelled.",
                            "Operation Cancelled", MessageBoxButton.OK, CustomMessageBoxImage.Information);
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // Covers the expected failures: wrong plate, missing markers, missing stage
                    // tool, markers too close, and a marker not found at any search position. Each
                    // message is shown as written.
                    logger.Error("Invalid operation during substrate alignment", ex);
                    ShowErrorMessage("Invalid Operation", ex.Message);
                }
                catch (ArgumentException ex)
                {
                    // Also catches ArgumentNullException from the angle methods; the catches run
                    // from most specific to least, so the general Exception handler below only
                    // sees the remaining errors.
                    logger.Error("Invalid argument during substrate alignment", ex);
                    ShowErrorMessage("Invalid Argument", ex.Message);
                }
                catch (Exception ex)
                {
                    logger.Error("Automatic substrate alignment failed", ex);
                    ShowErrorMessage("Alignment Failed", $"An unexpected error occurred: {ex.Message}");
                }
                finally
                {
                    AlterVisibilityOfButton(CSAbtn, false);
                    // The flag is cleared last, so no new run can start until the cancel button
                    // has been hidden.
                    Interlocked.Exchange(ref isAlignmentRunning, 0);
                }
            });
        }

        /// <summary>
        /// Executes the complete substrate alignment workflow
        /// </summary>
        private void ExecuteSubstrateAlignment()
        {
            // Validate prerequisites
            ValidatePrerequisites();

            logger.Info("Starting automatic substrate alignment");
            // Steps run in a fixed order on the background thread: detect both markers, convert,
            // compute the angle, apply it, then move back to verify. Any exception ends the run at
            // that step.
            logger.Info($"Detected {listOfMarkers.Count} markers for alignment");

            // Get the stage control tool - required to later pass this to functions like SetNewRootCoordinatesAngle
            StageControlTool stageControlTool = GetStageControlTool();

            // MARKER DETECTION
            logger.Info("Detecting first marker...");
            // Marker "4" is found first and becomes the start of the angle vector and the anchor
            // passed to SetNewRootCoordinatesAngle; marker "1" is the end. The flag for a match
            // away from the grid centre is discarded.
            var (relPos1, absPos1, _) = DetectMarker(GetAlignmentMarker(FirstAlignmentMarkerId), 1);
            // Checked between the two searches, so a cancel during the first search stops before
            // the second search starts moving the stage.
            cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

            logger.Info("Detecting second marker...");
            var (relPos2, absPos2, _) = DetectMarker(GetAlignmentMarker(SecondAlignmentMarkerId), 2);
            cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

            // COORDINATE CONVERSION
            logger.Info("Converting marker positions to substrate coordinates...");
            // The relative positions, which are based on the bot's latest XYZ readout, are
            // converted here; the absolute position of marker 4 is used only when applying the
            // alignment.
            Pos2D substratePos1 = ConvertToSubstrateCoordinates(relPos1, stageControlTool);
            Pos2D substratePos2 = ConvertToSubstrateCoordinates(relPos2, stageControlTool);

            // ANGLE CALCULATION
            logger.Info("Calculating substrate rotation angle...");
            // Throws when the markers are under 500 µm apart, before anything is applied to the
            // stage control.
            Angle rotationAngle = CalculateAngle(substratePos1, substratePos2);
            logger.Info($"Calculated rotation angle: {rotationAngle.ToDegrees():F4}°");
            cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

            // ALIGNMENT APPLICATION
            logger.Info("Applying substrate alignment...");
            // Passes the measured position of marker 4, its listed file position and the angle.
            // This is the only step that changes the alignment, and a cancel after it does not
            // undo it.
            stageControlTool.StageControlVM.SetNewRootCoordinatesAngle(
                absPos1, GetAlignmentMarker(FirstAlignmentMarkerId), rotationAngle);
            cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

            // VERIFICATION MOVEMENT
            logger.Info("Verifying alignment...");
            // Moves the top camera to marker 4's listed position using the alignment just applied.
            moveCamToPos(GetAlignmentMarker(FirstAlignmentMarkerId));

            logger.Info("Automatic substrate alignment completed successfully");
            
            // Show success message
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                CustomMessageBox.Show("Success",
                    $"Substrate alignment completed successfully.\n\n" +
                    $"Added correction to the rotation angle: {rotationAngle.ToDegrees():F4}°\n" +
                    $"Marker 1 before correction: {substratePos1}\n" +
                    $"Marker 2 before correction: {substratePos2}\n" +
                    $"Check the modified values in the Substrate Tool",
                "Alignment Complete", MessageBoxButton.OK, CustomMessageBoxImage.Information);
            });
        }

        /// <summary>
        /// Validates that all prerequisites for the alignment operation are met
        /// </summary>
        private void ValidatePrerequisites()
        {
            // Runs first, so no stage move happens when the left plate is not a printing chamber.
            if (!requiredByShortcuts.Worktable.LeftPlate.IsPrintingChamberPlate)
            {
                throw new InvalidOperationException(
                    "The loaded left plate is not a printing chamber. Please load a printing chamber plate before starting alignment.");
            }

            // Verify both alignment markers (4 and 1) are available - throws if one is missing
            GetAlignmentMarker(FirstAlignmentMarkerId);
            // Both lookups throw with the list of available ids when a marker is missing, so the
            // run stops before any motion.
            GetAlignmentMarker(SecondAlignmentMarkerId);

            logger.Debug($"Prerequisites validated: Printing chamber loaded, {listOfMarkers.Count} markers available");
        }

        /// <summary>
        /// Gets the stage control tool and validates it's available
        /// </summary>
        private StageControlTool GetStageControlTool()
        {
            // Two separate failures are checked: the tool is not in the pool, or it is present
            // without a view model. Both become an InvalidOperationException for Btn_Click to
            // report.
            if (!requiredByShortcuts.ToolPool.TryGetTool<StageControlTool>(out StageControlTool stageControlTool))
            {
                throw new InvalidOperationException("Stage control tool is not available");
            }

            if (stageControlTool?.StageControlVM == null)
            {
                throw new InvalidOperationException("Stage control ViewModel is not initialized");
            }

            return stageControlTool;
        }

        /// <summary>
        /// Detects a marker component using a 3x3 spiral search pattern around the expected position.
        /// Search pattern: center, then around it starting from right:
        /// (700, 0), (700, 290), (0, 290), (-700, 290), (-700, 0), (-700, -290), (0, -290), (700, -290)
        /// </summary>
        /// <param name="markerPosition">Expected center position of the marker</param>
        /// <param name="markerIndex">Identifier of the marker (for log and error messages)</param>
        /// <returns>The detected marker position relative to the stage, its absolute position and whether it was found away from the center position</returns>
        /// <exception cref="InvalidOperationException">Thrown when detection fails at all spiral positions</exception>
        private (Vector2D relMarkerPosition, Pos2D absMarkerPosition, bool isConfirmedOnFourthAttempt) DetectMarker(Pos2D markerPosition, int markerIndex, bool performAutofocus = false, string templateName = "ReducedGrayscaleMarker.png")
        {
            // Offsets in micrometres around the listed position, centre first, in the order given
            // in the summary. Together they form a 3×3 grid 1400 µm wide and 580 µm high. For
            // example, a marker listed at (5000, 2000) is tried at (5000, 2000), then (5700,
            // 2000), (5700, 2290) and so on, ending at (5700, 1710).
            List<(double X, double Y)> spiralOffsets = new List<(double X, double Y)>
           {
               (0, 0), // start case no movement
               (700, 0),     // Right
               (700, 290),    // Right-down
               (0, 290),    // Down
               (-700, 290),   // Left-down
               (-700, 0),    // Left
               (-700, -290),  // Left-up
               (0, -290),   // Up
               (700, -290)    // Up-right
           };

            // Autofocus is off by default, and ExecuteSubstrateAlignment leaves it off. When on,
            // the camera first goes to the listed position, waits, focuses, and only then does the
            // grid search begin.
            if (performAutofocus)
            {
                // Move camera to marker position first for autofocus
                logger.Debug($"Moving camera to marker {markerIndex} initial position for autofocus: {markerPosition}");
                if (!moveCamToPos(markerPosition).Item1)
                {
                    throw new InvalidOperationException(
                        $"Failed to move camera to marker {markerIndex} position for autofocus. " +
                        "Check stage movement and position limits.");
                }

                // Fixed 1 s settling time, followed by a cancellation check, so a cancel during
                // the wait takes effect once the second has passed.
                int stabilizationDelayMs = 1000;
                // Wait for stage stabilization
                logger.Debug($"Waiting {stabilizationDelayMs}ms for stage stabilization...");
                Thread.Sleep(stabilizationDelayMs);
                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

                // Call autofocus shortcut
                logger.Debug($"Performing autofocus for marker {markerIndex}...");
                autofocusShortcut.PerformAutofocus();
                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();
            }
            // Each reachable position costs a move, a 1 s wait and a detection, so a marker that
            // is never found takes up to nine waits before the exception.
            for (int i = 0; i < spiralOffsets.Count; i++)
            {
                var (offsetX, offsetY) = spiralOffsets[i];

                // Calculate new position with spiral offset
                Pos2D searchPosition = new Pos2D(
                    markerPosition.X +
                        Length.FromMicrometer(offsetX),
                    markerPosition.Y +
                        Length.FromMicrometer(offsetY),
                    markerPosition.CoordinateSystem);

                logger.Debug($"Marker {markerIndex} - Trying spiral position {i + 1}/9 at offset ({offsetX}, {offsetY}) µm");
                logger.Debug($"Moving camera to position: {searchPosition}");

                var result = moveCamToPos(searchPosition);

                // A failed move is logged and skipped instead of aborting the search; if no
                // position yields a detection, the exception below is thrown.
                if (!result.Item1)
                {
                    logger.Warn($"Failed to move camera to spiral position {i + 1} for marker {markerIndex}. Continuing to next position...");
                    continue;
                }

                // The end position reported by the stage, not the requested search position, is
                // the base for the absolute result.
                Pos2D absMarkerPosition = result.Item2;

                logger.Debug($"Camera moved to: {absMarkerPosition}");

                // Wait for stage stabilization
                int stabilizationDelayMs = 1000;
                logger.Debug($"Waiting {stabilizationDelayMs}ms for stage stabilization...");
                Thread.Sleep(stabilizationDelayMs);
                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

                // Attempt detection at current spiral position
                logger.Debug($"Running template detection for marker {markerIndex} at spiral position {i + 1}...");

                // Grayscale template match against templateName, with 0.80 passed as its numeric
                // setting and the run's token passed for cancellation.
                var detectionResult = TemplatePreprocessor.RunGreyscaleDetection3(
                    requiredByShortcuts.InstrumentController,
                    requiredByShortcuts.EnvironmentModel.DisplayManager,
                    requiredByShortcuts.DeviceManager,
                    cancellationTokenMeasureAngle,
                    0.80,
                    templateName);

                // Check if marker detected
                if (detectionResult.IsDetected)
                {
                    logger.Info($"Marker {markerIndex} detected successfully at spiral position {i + 1} " +
                               $"(confidence: {detectionResult.Confidence:P1}, " +
                               $"offset: {detectionResult.OffsetInMicrometers})");

                    // The same detection offset gives two results: relPosition adds it to the
                    // bot's latest XY readout, absPosition adds it to the move's reported end
                    // position. For example, an end position of (5700, 2000) with an offset of
                    // (12, -8) gives (5712, 1992).
                    var relPosition = requiredByShortcuts.EnvironmentModel.Bot.LatestXYZPos.ToXY().ToVector2D() + detectionResult.OffsetInMicrometers;
                    var absPosition = absMarkerPosition + detectionResult.OffsetInMicrometers; // Vector add to Pos2D is supported
                    // The flag is true whenever the marker was found at any grid position other
                    // than the centre.
                    return (relPosition, absPosition, i != 0);
                }

                logger.Debug($"Marker {markerIndex} not detected at spiral position {i + 1}. Continuing search...");
            }

            // All spiral positions exhausted without successful detection
            throw new InvalidOperationException(
                $"Marker {markerIndex} detection failed at all {spiralOffsets.Count} spiral search positions. " +
                $"Please ensure the marker is visible and within search range.\n" +
                $"Expected position: {markerPosition}\n" +
                $"Search pattern: Spiral with {700}µm horizontal and {290}µm vertical steps.");
        }

        /// <summary>
        /// Same grid search, waits, cancellation checks and result rules as DetectMarker, except
        /// that detection goes through RunGreyscaleDetection4 with 0.6 and no template name
        /// argument.
        /// </summary>
        private (Vector2D relMarkerPosition, Pos2D absMarkerPosition, bool isConfirmedOnFourthAttempt) DetectMarker2(Pos2D markerPosition, int markerIndex, bool performAutofocus = false)
        {
            List<(double X, double Y)> spiralOffsets = new List<(double X, double Y)>
           {
               (0, 0), // start case no movement
               (700, 0),     // Right
               (700, 290),    // Right-down
               (0, 290),    // Down
               (-700, 290),   // Left-down
               (-700, 0),    // Left
               (-700, -290),  // Left-up
               (0, -290),   // Up
               (700, -290)    // Up-right
           };

            if (performAutofocus)
            {
                // Move camera to marker position first for autofocus
                logger.Debug($"Moving camera to marker {markerIndex} initial position for autofocus: {markerPosition}");
                if (!moveCamToPos(markerPosition).Item1)
                {
                    throw new InvalidOperationException(
                        $"Failed to move camera to marker {markerIndex} position for autofocus. " +
                        "Check stage movement and position limits.");
                }

                int stabilizationDelayMs = 1000;
                // Wait for stage stabilization
                logger.Debug($"Waiting {stabilizationDelayMs}ms for stage stabilization...");
                Thread.Sleep(stabilizationDelayMs);
                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

                // Call autofocus shortcut
                logger.Debug($"Performing autofocus for marker {markerIndex}...");
                autofocusShortcut.PerformAutofocus();
                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();
            }
            for (int i = 0; i < spiralOffsets.Count; i++)
            {
                var (offsetX, offsetY) = spiralOffsets[i];

                // Calculate new position with spiral offset
                Pos2D searchPosition = new Pos2D(
                    markerPosition.X +
                        Length.FromMicrometer(offsetX),
                    markerPosition.Y +
                        Length.FromMicrometer(offsetY),
                    markerPosition.CoordinateSystem);

                logger.Debug($"Marker {markerIndex} - Trying spiral position {i + 1}/9 at offset ({offsetX}, {offsetY}) µm");
                logger.Debug($"Moving camera to position: {searchPosition}");

                var result = moveCamToPos(searchPosition);

                if (!result.Item1)
                {
                    logger.Warn($"Failed to move camera to spiral position {i + 1} for marker {markerIndex}. Continuing to next position...");
                    continue;
                }

                Pos2D absMarkerPosition = result.Item2;

                logger.Debug($"Camera moved to: {absMarkerPosition}");

                // Wait for stage stabilization
                int stabilizationDelayMs = 1000;
                logger.Debug($"Waiting {stabilizationDelayMs}ms for stage stabilization...");
                Thread.Sleep(stabilizationDelayMs);
                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

                // Attempt detection at current spiral position
                logger.Debug($"Running template detection for marker {markerIndex} at spiral position {i + 1}...");

                // The only difference from DetectMarker's loop is this detection call and its 0.6
                // setting.
                var detectionResult = TemplatePreprocessor.RunGreyscaleDetection4(
                    requiredByShortcuts.InstrumentController,
                    requiredByShortcuts.EnvironmentModel.DisplayManager,
                    requiredByShortcuts.DeviceManager,
                    cancellationTokenMeasureAngle,
                    0.6);

                // Check if marker detected
                if (detectionResult.IsDetected)
                {
                    logger.Info($"Marker {markerIndex} detected successfully at spiral position {i + 1} " +
                               $"(confidence: {detectionResult.Confidence:P1}, " +
                               $"offset: {detectionResult.OffsetInMicrometers})");

                    var relPosition = requiredByShortcuts.EnvironmentModel.Bot.LatestXYZPos.ToXY().ToVector2D() + detectionResult.OffsetInMicrometers;
                    var absPosition = absMarkerPosition + detectionResult.OffsetInMicrometers; // Vector add to Pos2D is supported
                    return (relPosition, absPosition, i != 0);
                }

                logger.Debug($"Marker {markerIndex} not detected at spiral position {i + 1}. Continuing search...");
            }

            // All spiral positions exhausted without successful detection
            throw new InvalidOperationException(
                $"Marker {markerIndex} detection failed at all {spiralOffsets.Count} spiral search positions. " +
                $"Please ensure the marker is visible and within search range.\n" +
                $"Expected position: {markerPosition}\n" +
                $"Search pattern: Spiral with {700}µm horizontal and {290}µm vertical steps.");
        }

        /// <summary>
        /// Converts stage position to substrate coordinates
        /// </summary>
        private Pos2D ConvertToSubstrateCoordinates(Vector2D stagePosition, StageControlTool stageControlTool)
        {
            // Stage position plus the top camera offset gives the point the top camera looks at;
            // e.g. stage (10000, 5000) µm with an offset of (-2000, 300) µm gives (8000, 5300) µm,
            // which the view model then maps into substrate coordinates.
            Length cameraPositionX = stagePosition.X + requiredByShortcuts.Worktable.TopCameraOffset.X;
            Length cameraPositionY = stagePosition.Y + requiredByShortcuts.Worktable.TopCameraOffset.Y;

            Pos2D substratePosition = stageControlTool.StageControlVM.ConvertCameraToSubstrateCoordinates(cameraPositionX, cameraPositionY);

            logger.Debug($"Converted stage position ({stagePosition.X}, {stagePosition.Y}) " +
                        $"to substrate coordinates: {substratePosition}");

            return substratePosition;
        }

        /// <summary>
        /// Shows an error message to the user on the UI thread
        /// </summary>
        private void ShowErrorMessage(string title, string message)
        {
            // Invoke returns only after the delegate has run on the UI thread, so the cleanup in
            // Btn_Click's finally block follows it.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                CustomMessageBox.Show("Error", message, title, MessageBoxButton.OK, CustomMessageBoxImage.Error);
            });
        }

        public override void IsShortcutEnabled(bool isEnabled)
        {
            // Setting IsEnabled raises IsEnabledChanged, which swaps the tool tip; a later
            // features file share with markers in it can enable the button again.
            ISAbtn.IsEnabled = isEnabled;
        }
    }
}
