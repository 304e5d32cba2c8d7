using Telvanex.Actions.InitializeHardware;
using Telvanex.Components;
using Telvanex.Controls.Dialogs;
using Telvanex.DesignHelper.Theme;
using Telvanex.PPI.CameraConstraints;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Mathematics.Geometry;
using Telvanex.Shared.Units;
using Telvanex.Tools.FeaturesTool;
using Telvanex.Tools.FlowTool;
using Telvanex.Tools.FlowTool.WorkflowsCheckFlow;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telvanex.Vision;
using Telvanex.Worktable;

namespace Telvanex.Tools.ShortcutTools
{
    /// <summary>
    /// Shortcut that aligns the substrate to the stage by finding two imported markers with the top
    /// camera and applying the rotation between them. Work runs on a pool thread, so every UI
    /// change goes through the dispatcher.
    /// </summary>
    class AutomaticSubstrateAlignmentShortcut : BaseShortcut, IShortcutTool
    {
        private DockPanel panel;
        private readonly ILog logger;
        private IRequiredByShortcuts requiredByShortcuts;

        #region Automatic Substrate Alignment methods

        /// <summary>
        /// Shorter marker spacing makes the angle too sensitive to detection error; CalculateAngle
        /// throws below this. Example: a 1 µm error over 500 µm is about 0.11°.
        /// </summary>
        private const double MinManualMarkerDistanceInMicrometers = 500;
        private const double MinMarkerConfidence = 0.8;
        /// <summary>
        /// Fixed settle time after each stage move, before an image is taken. A full nine-position
        /// search adds at least 9 s per marker.
        /// </summary>
        private const int CameraMovementDelayInMilliseconds = 1000;

        /// <summary>
        /// Replaced on every run in Btn_Click, so cancelling only affects the run in progress and a
        /// new run starts with an uncancelled source.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Copied from the current source at the start of each run. DetectMarker and
        /// ExecuteSubstrateAlignment read this copy, not the source itself.
        /// </summary>
        private CancellationToken cancellationTokenMeasureAngle;
        private int alignmentRunning;
        private AutofocusShortcut autofocusShortcut;
        private Button ISAbtn;
        private Button CSAbtn;
        /// <summary>
        /// Filled from the imported feature file in stage coordinates. ExecuteSubstrateAlignment
        /// reads index 3 and index 0.
        /// </summary>
        private List<Pos2D> listOfMarkers = new List<Pos2D>();

        public AutomaticSubstrateAlignmentShortcut(IRequiredByShortcuts requiredByShortcuts, AutofocusShortcut autofocusShort)
        {
            this.requiredByShortcuts = requiredByShortcuts;
            this.logger = LogFactory.GetLogger(typeof(CheckFlowWorkflow));
            this.cancellationTokenSource = new CancellationTokenSource();
            this.autofocusShortcut = autofocusShort;
            // The subscription is what fills listOfMarkers. It is never removed, so this object
            // lives as long as the shared functions object.
            requiredByShortcuts.EnvironmentModel.FunctionsSharedBetweenComponents.ShareFileDataForSubstrateFeatures += GetFileDataForSubstrateFeatures;
        }

        public void ExecuteOnFirstOpening()
        {
        }

        
        /// <summary>
        /// Accepts the file only if the first line is exactly "feature,id,x,y" after trimming and
        /// lower-casing. Any other file leaves the current marker list untouched.
        /// </summary>
        private void GetFileDataForSubstrateFeatures(string[] fileData,Worktable.Worktable worktable)
        {
            if (fileData.Length > 0 && fileData[0].ToLower().Trim() == "feature,id,x,y")
            {
                // Markers from an earlier import are dropped only when a file with a valid header
                // arrives.
                listOfMarkers.Clear();
                // Starting from index 1 to skip the headers
                for (int i = 1; i < fileData.Length; i++)
                {
                    var columns = fileData[i].Split(',');
                    // Rows without exactly four columns are skipped silently. A row whose x or y
                    // cannot be parsed makes double.Parse throw, and that aborts the whole import.
                    if (columns.Length == 4)
                    {
                        if (columns[0].ToLower().Trim() ==
                            "marker")
                        {

                            // Columns 2 and 3 are x and y in micrometres; the id column is
                            // ignored. The result is tied to the stage coordinate system of the
                            // passed worktable.
                            listOfMarkers.Add(new Pos2D(Length.FromMicrometer(
                                    double.Parse(columns[2], CultureInfo.InvariantCulture)),
                                Length.FromMicrometer(
                                    double.Parse(columns[3], CultureInfo.InvariantCulture)),worktable.StageCoordinates));
                        }
                    }
                }
                // Loading markers turns the button on but never turns it off. An import with no
                // markers leaves the button as it was.
                if (listOfMarkers.Count > 0)
                {
                    // This writes a UI property, so the event must be raised on the UI thread. It
                    // also needs CreateControl to have run first, or ISAbtn is null.
                    ISAbtn.IsEnabled = true;
                }
            }
        }

        public UIElement CreateControl()
        {
            ISAbtn = CreateShortcutButton("Initiate Substrate Alignment");
            CSAbtn = CreateShortcutButton("Cancel Substrate Alignment");

            ISAbtn.Click += Btn_Click;
            CSAbtn.Click += Btn2_Click;

            ISAbtn.HorizontalContentAlignment = HorizontalAlignment.Center;
            ISAbtn.VerticalContentAlignment = VerticalAlignment.Center;
            CSAbtn.HorizontalContentAlignment = HorizontalAlignment.Center;
            CSAbtn.VerticalContentAlignment = VerticalAlignment.Center;

            ToolTip toolTip = new ToolTip();
            StackPanel toolTipPanel = new StackPanel() { Orientation = Orientation.Vertical };
            toolTipPanel.Children.Add(CreateToolTipLine($"Initiate automatic substrate alignment"));
            toolTip.Content = toolTipPanel;
            ISAbtn.ToolTip = toolTip;

            requiredByShortcuts.InstrumentController.CameraChanged += InstrumentController_CameraChanged;

            panel = new DockPanel();

            // Swaps the tooltip text whenever the enabled state changes. The disabled text is only
            // visible because ShowOnDisabled is set below.
            ISAbtn.IsEnabledChanged += (s, e) =>
            {
                if (ISAbtn.IsEnabled)
                {
                    ToolTip toolTip = new ToolTip();
                    StackPanel toolTipPanel = new StackPanel() { Orientation = Orientation.Vertical };
                    toolTipPanel.Children.Add(CreateToolTipLine($"Initiate automatic substrate alignment"));
                    toolTip.Content = toolTipPanel;
                    ISAbtn.ToolTip = toolTip;
                }
                else
                {
                    ToolTip toolTip = new ToolTip();
                    StackPanel toolTipPanel = new StackPanel() { Orientation = Orientation.Vertical };
                    toolTipPanel.Children.Add(CreateToolTipLine($"Disabled when the top camera is inactive."));
                    toolTip.Content = toolTipPanel;
                    ISAbtn.ToolTip = toolTip;
                }
            };

            StackPanel stackPanel = new StackPanel();
            // The cancel button stays hidden until a run starts; AlterVisibilityOfButton shows it
            // and hides it again.
            CSAbtn.Visibility = Visibility.Collapsed;
            stackPanel.Children.Add(ISAbtn);
            stackPanel.Children.Add(CSAbtn); 
            ISAbtn.SetValue(ToolTipService.ShowOnDisabledProperty, true);
            DockChildControl(panel, stackPanel);
            return panel;
        }

        private void Btn2_Click(object? sender, RoutedEventArgs e)
        {
            // Only sets the flag. The run stops at the next ThrowIfCancellationRequested or inside
            // detection, so a stage move already under way finishes first.
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Handler for the InstrumentController.CameraChanged event which is raised each time the camera is changed. The
        /// assignment is performed in the CreateControl method. No action is taken.
        /// </summary>    
        /// <param name="sender">Required for the event signature and not evaluted in the current method</param>    
        /// <param name="e">Required for the event signature and not evaluted in the current method</param>     
        private void InstrumentController_CameraChanged(object sender, System.EventArgs e)
        {
        }

        private void AlterVisibilityOfButton(Button btn, bool isVisible)
        {
            // Invoke blocks the worker thread until the UI thread has applied the change, which
            // keeps visibility in step with the progress of the run.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isVisible)
                {
                    btn.Visibility = Visibility.Visible;
                }
                else
                {
                    btn.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Switches to the top camera and moves the stage to a substrate coordinate. Item1 reports
        /// whether the move succeeded; Item2 is the position reported by MoveToSubstrateCoordinate.
        /// </summary>
        private Tuple<bool,Pos2D> moveCamToPos(Pos2D positionInSubstrateCoord)
        {
            requiredByShortcuts.InstrumentController.ToCam(CameraPositions.Top);
            Pos2D outputPos;

            requiredByShortcuts.ToolPool.TryGetTool<StageControlTool>(out StageControlTool stageControlTool);
            // The stage controller is re-initialised before every move.
            stageControlTool.StageControlVM.InitStageControl();
            if (stageControlTool.StageControlVM.MoveToSubstrateCoordinate(positionInSubstrateCoord, out outputPos))
            {
                return new Tuple<bool, Pos2D>(true, outputPos);
            }
            else
            {
                return new Tuple<bool, Pos2D>(false, outputPos);
            }

        }

        /// <summary>
        /// Calculates the 2D rotation angle (in radians) needed to align an object's start position  
        /// with its desired position in a Cartesian coordinate system.  
        /// Used for calculating the substrate rotation angle for substrate to stage alignment.
        /// </summary>
        /// <param name="startPosition">The initial position as a Pos2D. (marker on Stage)</param>
        /// <param name="endPosition">The desired position as a Pos2D. (marker on substrate)</param>
        /// <returns>
        /// The rotation angle in radians, where:  
        /// **-π (-180°) to π (180°)** represents full rotation in the Cartesian coordinate system.  
        /// The angle determines the direction from <paramref name="startPosition"/>  
        /// to <paramref name="endPosition"/>, with correct handling of all quadrants.  
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="startPosition"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="endPosition"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the markers are too close together.</exception>
        /// <remarks>
        /// ### **Calculation Logic:**
        /// - **First, it determines if the coordinate positions are oriented along the X or Y axis:**
        ///   - If the difference in X-coordinates (`deltaX`) is **larger**, it checks whether
        ///     `startPosition.X` is larger than `endPosition.X` to determine the relative direction:
        ///     - `startPosition.X > endPosition.X` → **Switch to `CalculateAngleWithOppositePoints()`** to compute the angle with respect to the **opposite dimension**.
        ///     - Otherwise, **use `Math.Atan2(deltaY, deltaX)`** directly.
        ///   - If the difference in Y-coordinates (`deltaY`) is **larger**, it checks whether
        ///     `startPosition.Y` is larger than `endPosition.Y`:
        ///     - `startPosition.Y > endPosition.Y` → **Switch to `CalculateAngleWithOppositePoints()`.**
        ///     - Otherwise, **use `-Math.Atan2(deltaX, deltaY)`** which inverts the calculation for proper rotational alignment.
        /// </remarks>
        protected Angle CalculateAngle(Pos2D startPosition, Pos2D endPosition)
        {
            // Pos2D is compared with Equals(null) instead of == null.
            if (startPosition.Equals(null))
            {
                throw new ArgumentNullException(nameof(startPosition),
                    "Start marker position cannot be null");
            }
            if (endPosition.Equals(null))
            {
                throw new ArgumentNullException(nameof(endPosition),
                    "End marker position cannot be null");
            }

            double deltaX, deltaY, distance;

            // Calculate differences in micrometers
            deltaX = endPosition.X.ToMicrometer() - startPosition.X.ToMicrometer();
            deltaY = endPosition.Y.ToMicrometer() - startPosition.Y.ToMicrometer();

            // Calculate distance in micrometers
            distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            // Check if distance is sufficient for reliable angle calculation
            if (distance < MinManualMarkerDistanceInMicrometers)
            {
                throw new InvalidOperationException(
                    $"Markers are too close together ({distance:F2} µm). " +
                    $"Minimum distance required: {MinManualMarkerDistanceInMicrometers} µm.");
            }

            // Continue with angle calculation using micrometer values
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                // System is oriented along the X-axis
                if (startPosition.X.ToMicrometer() > endPosition.X.ToMicrometer())
                {
                    // When the end point lies at lower X, the reversed vector is used so the
                    // result stays near zero, not near ±180°.
                    return CalculateAngleWithOppositePoints(startPosition, endPosition);
                }
                // Example: deltas (1000,10) give atan2(10,1000), about 0.573°.
                return Angle.FromRadians(Math.Atan2(deltaY, deltaX));
            }
            else
            {
                // System is oriented along the Y-axis
                if (startPosition.Y.ToMicrometer() > endPosition.Y.ToMicrometer())
                {
                    return CalculateAngleWithOppositePoints(startPosition, endPosition);
                }
                // Measured against +Y and negated. Example: deltas (10,1000) give -atan2(10,1000),
                // about -0.573°.
                return Angle.FromRadians(-Math.Atan2(deltaX, deltaY));
            }
        }


        /// <summary>
        /// Calculates the 2D rotation angle (in radians) needed to align an object's start position  
        /// with its desired position in a Cartesian coordinate system, using the differences from
        /// the start position to the end position (opposite direction).  
        /// used for Calculating the substrate rotation angle for substrate to stage alignment 
        /// </summary>
        /// <param name="startPosition">The initial position as a Pos2D. (marker on Stage)</param>
        /// <param name="endPosition">The desired position as a Pos2D. (marker on substrate)</param>
        /// <returns>
        /// The rotation angle in radians, where:  
        /// **-π (-180°) to π (180°)** represents full rotation in the Cartesian coordinate system.  
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="startPosition"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="endPosition"/> is null.</exception>
        /// <remarks>
        /// ### **Calculation Logic:**
        /// - If the difference in X-coordinates (`deltaX`) is **larger**, **use `Math.Atan2(deltaY, deltaX)`**.
        /// - Otherwise, **use `-Math.Atan2(deltaX, deltaY)`**.
        /// </remarks>
        protected Angle CalculateAngleWithOppositePoints(Pos2D startPosition, Pos2D endPosition)
        {
            // Unlike CalculateAngle, this method has no minimum-distance check. It is only reached
            // through CalculateAngle, which has already checked the distance.
            if (startPosition.Equals(null))
            {
                throw new ArgumentNullException(nameof(startPosition),
                    "Start marker position cannot be null");
            }
            if (endPosition.Equals(null))
            {
                throw new ArgumentNullException(nameof(endPosition),
                    "End marker position cannot be null");
            }

            double deltaX, deltaY;

            // Calculate differences in micrometers
            deltaX = startPosition.X.ToMicrometer() - endPosition.X.ToMicrometer();
            deltaY = startPosition.Y.ToMicrometer() - endPosition.Y.ToMicrometer();

            // Calculate angle based on the main axis of movement
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                // Horizontal movement is dominant
                return Angle.FromRadians(Math.Atan2(deltaY, deltaX));
            }
            else
            {
                // Vertical movement is dominant
                return Angle.FromRadians(-Math.Atan2(deltaX, deltaY));
            }
        }

        /// <summary>
        /// Automatically aligns the substrate with the stage by detecting markers and calculating the required rotation.
        /// This method:
        /// 1. Validates prerequisites (printing chamber loaded, sufficient markers)
        /// 2. Detects the first two markers on the substrate
        /// 3. Converts marker positions to substrate coordinates
        /// 4. Calculates the rotation angle
        /// 5. Applies the rotation to align stage and substrate coordinates
        /// </summary>
        /// <param name="sender">The button that triggered the event</param>
        /// <param name="e">Event arguments</param>
        private void Btn_Click(object? sender, RoutedEventArgs e)
        {
            if (Interlocked.CompareExchange(ref alignmentRunning, 1, 0) != 0)
            {
                return;
            }
            // Runs off the UI thread so the sleeps and stage moves do not freeze the window. Each
            // exception type is shown to the user through the dispatcher.
            Task.Run(() =>
            {
                try
                {
                    // Show cancel button
                    AlterVisibilityOfButton(CSAbtn, true);

                    // Switch to top camera view
                    requiredByShortcuts.InstrumentController.ToTopCam();

                    // Reset cancellation token
                    Interlocked.Exchange(ref cancellationTokenSource, new CancellationTokenSource());
                    cancellationTokenMeasureAngle = cancellationTokenSource.Token;

                    // Execute alignment routine
                    ExecuteSubstrateAlignment();
                }
                catch (OperationCanceledException)
                {
                    logger.Info("Automatic substrate alignment was cancelled by user");
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        CustomMessageBox.Show(
                            "Information",
                            "The substrate alignment process was cancelled.",
                            "Operation Cancelled",
                            MessageBoxButton.OK,
                            CustomMessageBoxImage.Information);
                    });
                }
                catch (InvalidOperationException ex)
                {
                    logger.Error("Invalid operation during substrate alignment", ex);
                    ShowErrorMessage("Invalid Operation", ex.Message);
                }
                catch (ArgumentException ex)
                {
                    logger.Error("Invalid argument during substrate alignment", ex);
                    ShowErrorMessage("Invalid Argument", ex.Message);
                }
                catch (Exception ex)
                {
                    logger.Error("Automatic substrate alignment failed", ex);
                    ShowErrorMessage("Alignment Failed",
                        "An unexpected error occurred: " + ex.Message);
                }
                finally
                {
                    // Always hide cancel button when done
                    AlterVisibilityOfButton(CSAbtn, false);
                    Interlocked.Exchange(ref alignmentRunning, 0);
                }
            });
        }

        /// <summary>
        /// Executes the substrate alignment process
        /// </summary>
        private void ExecuteSubstrateAlignment()
        {
            // Validate prerequisites
            ValidatePrerequisites();

            // Log start of alignment process
            logger.Info("Starting automatic substrate alignment");
            logger.Info($"Detected {listOfMarkers.Count} markers for alignment");

            // Get stage control tool
            StageControlTool stageControlTool = GetStageControlTool();

            // Detect first marker
            logger.Info("Detecting first marker...");
            
            // Needs at least four markers, which ValidatePrerequisites checks.
            // The template name passed here is not used by detection, which uses its own
            // literal.
            var marker1 = DetectMarker(listOfMarkers[3], 1,false,"ReducedGrayscaleMarker.png");
            cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

            // Detect second marker
            logger.Info("Detecting second marker...");
            var marker2 = DetectMarker(listOfMarkers[0], 2,false, "ReducedGrayscaleMarker.png");
            cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

            // Convert marker positions to substrate coordinates
            logger.Info("Converting marker positions to substrate coordinates...");
            // Uses the bot position plus the detection offset, not the commanded target, so the
            // angle reflects where the marker really was seen.
            Pos2D substratePos1 = ConvertToSubstrateCoordinates(marker1.BotPosition, stageControlTool);
            Pos2D substratePos2 = ConvertToSubstrateCoordinates(marker2.BotPosition, stageControlTool);

            // Calculate rotation angle
            logger.Info("Calculating substrate rotation angle...");
            // Marker 1 (index 3) is the start point and marker 2 (index 0) the end point. Swapping
            // them flips which branch CalculateAngle takes.
            Angle rotationAngle = CalculateAngle(substratePos1, substratePos2);
            logger.Info($"Calculated rotation angle: {rotationAngle.ToDegrees():F4}°");
            cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

            // Apply the substrate alignment
            logger.Info("Applying substrate alignment...");
            // Anchors the new root at the position where marker 1 was detected, paired with its
            // imported nominal position, then applies the angle.
            stageControlTool.StageControlVM.SetNewRootCoordinatesAngle(
               marker1.SubstratePosition, listOfMarkers[3], rotationAngle);
            
            
            cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

            // Verify alignment and move to markers
            logger.Info("Verifying alignment...");
            // The move result is ignored, so a failed verification move still reports success.
            moveCamToPos(listOfMarkers[3]);
            logger.Info("Automatic substrate alignment completed successfully");
            Application.Current.Dispatcher.Invoke(() =>
            {
                CustomMessageBox.Show(
                    "Success",
                    $"Substrate alignment completed successfully.\n\n" +
                    $"Added correction to the rotation angle: {rotationAngle.ToDegrees():F4}°\n" +
                    $"Marker 1 before correction: {substratePos1}\n" +
                    $"Marker 2 before correction: {substratePos2}\n" +
                    $"Check the modified values in the Substrate Tool",
                    "Alignment Complete",
                    MessageBoxButton.OK,
                    CustomMessageBoxImage.Information);
            });
        }

        /// <summary>
        /// Validates that all prerequisites for alignment are met
        /// </summary>
        private void ValidatePrerequisites()
        {
            if (!requiredByShortcuts.Worktable.LeftPlate.IsPrintingChamberPlate)
            {
                throw new InvalidOperationException(
                    "The loaded left plate is not a printing chamber. " +
                    "Please load a printing chamber plate before starting alignment.");
            }

            // The alignment reads index 3, so four markers are needed.
            if (listOfMarkers.Count < 4)
            {
                throw new InvalidOperationException(
                    $"At least 4 markers are required for alignment. " +
                    $"Currently loaded: {listOfMarkers.Count}");
            }

            logger?.Debug($"Prerequisites validated: Printing chamber loaded, {listOfMarkers.Count} markers available");
        }

        /// <summary>
        /// Gets the stage control tool with validation
        /// </summary>
        private StageControlTool GetStageControlTool()
        {
            if (!requiredByShortcuts.ToolPool.TryGetTool(out StageControlTool? stageControlTool))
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
        /// Detects a marker and returns its position
        /// </summary>
        /// <param name="markerPosition">Expected marker position</param>
        /// <param name="markerIndex">Marker index (1 for first, 2 for second)</param>
        /// <returns>Marker position</returns>
        private (Vector2D BotPosition, Pos2D SubstratePosition, bool FoundAtOffset) DetectMarker(Pos2D markerPosition, int markerIndex,
            bool performAutofocus = false,
            string templateName = "ReducedGrayscaleMarker.png")
        {
            // Nine positions: the centre, then a ring around it, 700 µm along X and 290 µm along
            // Y. The first detection ends the search.
            List<(double offsetX, double offsetY)>? searchPattern =
                new List<(double offsetX, double offsetY)>
                {
                    (0, 0),        // Position 1: Zero offset (center)
                    (700, 0),      // Position 2: +700 µm right
                    (700, 290),    // Position 3: +700 µm right, +290 µm down
                    (0, 290),      // Position 4: 0 µm, +290 µm down
                    (-700, 290),   // Position 5: -700 µm left, +290 µm down
                    (-700, 0),     // Position 6: -700 µm left
                    (-700, -290),  // Position 7: -700 µm left, -290 µm up
                    (0, -290),     // Position 8: 0 µm, -290 µm up
                    (700, -290)    // Position 9: +700 µm right, -290 µm up
                };


            // Move to initial marker position for autofocus
            if (performAutofocus)
            {
                logger.Debug($"Moving camera to marker {markerIndex} initial position for autofocus: {markerPosition}");
                var moveResult = moveCamToPos(markerPosition);
                if (!moveResult.Item1)
                {
                    throw new InvalidOperationException(
                        $"Failed to move camera to marker {markerIndex} position for autofocus. " +
                        $"Check stage movement and position limits.");
                }



                // Wait for stage to stabilize
                logger.Debug($"Waiting {CameraMovementDelayInMilliseconds}ms for stage stabilization...");
                // Lets the stage settle so autofocus does not run while it is still moving.
                Thread.Sleep(CameraMovementDelayInMilliseconds);

                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

                // Perform autofocus
                logger.Debug($"Performing autofocus for marker {markerIndex}...");
                autofocusShortcut.PerformAutofocus();
                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();
            }


            // Perform spiral search pattern
            for (int searchIndex = 0; searchIndex < searchPattern.Count; searchIndex++)
            {
                var (offsetX, offsetY) = searchPattern[searchIndex];

                // Calculate search position with offset
                Pos2D searchPos = new Pos2D(
                    markerPosition.X + Length.FromMicrometer(offsetX),
                    markerPosition.Y + Length.FromMicrometer(offsetY),
                    markerPosition.CoordinateSystem
                );

                logger.Debug($"Marker {markerIndex} - Trying spiral position {searchIndex + 1}/{searchPattern.Count} " +
                             $"at offset ({offsetX}, {offsetY}) µm");

                // Move camera to search position
                logger.Debug($"Moving camera to position: {searchPos}");
                var moveResult = moveCamToPos(searchPos);

                // An unreachable search position is skipped instead of failing the search; only
                // running out of all nine positions throws.
                if (!moveResult.Item1)
                {
                    logger.Warn($"Failed to move camera to spiral position {searchIndex + 1} for marker {markerIndex}. " +
                               $"Continuing to next position...");
                    continue;
                }

                Pos2D actualPos = moveResult.Item2;
                logger.Debug($"Camera moved to: {actualPos}");

                // Wait for stage to stabilize
                logger.Debug($"Waiting {CameraMovementDelayInMilliseconds}ms for stage stabilization...");
                Thread.Sleep(CameraMovementDelayInMilliseconds);

                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

                // Run detection
                logger.Debug($"Running template detection for marker {markerIndex} at spiral position {searchIndex + 1}...");
                // Detection needs at least MinMarkerConfidence (0.8) and receives the token, so it
                // can be cancelled as well.
                var detectionResult = TemplatePreprocessor.RunGreyscaleDetection3(
                    requiredByShortcuts.InstrumentController,
                    requiredByShortcuts.EnvironmentModel.DisplayManager,
                    requiredByShortcuts.DeviceManager,
                    cancellationTokenMeasureAngle,MinMarkerConfidence, "ReducedGrayscaleMarker.png");

                // Check if marker was detected
                if (detectionResult.IsDetected)
                {
                    logger.Info($"Marker {markerIndex} detected successfully at spiral position {searchIndex + 1} " +
                                $"(confidence: {detectionResult.Confidence:P1}, " +
                                $"offset: {detectionResult.OffsetInMicrometers})");

                    // Calculate marker position
                    Vector2D markerBotPosition =
                        requiredByShortcuts.EnvironmentModel.Bot.LatestXYZPos.ToXY().ToVector2D() +
                        detectionResult.OffsetInMicrometers;

                    Pos2D markerSubPosition = actualPos + detectionResult.OffsetInMicrometers;

                    // FoundAtOffset is true when the marker was found anywhere other than the
                    // centre position. ExecuteSubstrateAlignment does not read it.
                    return (markerBotPosition, markerSubPosition,
                        searchIndex != 0);
                }

                logger.Debug($"Marker {markerIndex} not detected at spiral position {searchIndex + 1}. " +
                             $"Continuing search...");
            }

            // If we exhausted all spiral positions without detecting the marker
            throw new InvalidOperationException(
                $"Marker {markerIndex} detection failed at all {searchPattern.Count} spiral search positions. " +
                $"Please ensure the marker is visible and within search range.\n" +
                $"Expected position: {markerPosition}\n" +
                $"Search pattern: Spiral with {700}µm horizontal and {290}µm vertical steps.");
        }

        /// <summary>
        /// Detects a marker and returns its position
        /// </summary>
        /// <param name="markerPosition">Expected marker position</param>
        /// <param name="markerIndex">Marker index (1 for first, 2 for second)</param>
        /// <returns>Marker position</returns>
        private (Vector2D BotPosition, Pos2D SubstratePosition, bool FoundAtOffset) DetectMarker2(Pos2D markerPosition, int markerIndex, bool performAutofocus = false)
        {
            List<(double offsetX, double offsetY)>? searchPattern =
                new List<(double offsetX, double offsetY)>
                {
                    (0, 0),        // Position 1: Zero offset (center)
                    (700, 0),      // Position 2: +700 µm right
                    (700, 290),    // Position 3: +700 µm right, +290 µm down
                    (0, 290),      // Position 4: 0 µm, +290 µm down
                    (-700, 290),   // Position 5: -700 µm left, +290 µm down
                    (-700, 0),     // Position 6: -700 µm left
                    (-700, -290),  // Position 7: -700 µm left, -290 µm up
                    (0, -290),     // Position 8: 0 µm, -290 µm up
                    (700, -290)    // Position 9: +700 µm right, -290 µm up
                };


            // Move to initial marker position for autofocus
            if (performAutofocus)
            {
                logger.Debug($"Moving camera to marker {markerIndex} initial position for autofocus: {markerPosition}");
                var moveResult = moveCamToPos(markerPosition);
                if (!moveResult.Item1)
                {
                    throw new InvalidOperationException(
                        $"Failed to move camera to marker {markerIndex} position for autofocus. " +
                        $"Check stage movement and position limits.");
                }



                // Wait for stage to stabilize
                logger.Debug($"Waiting {CameraMovementDelayInMilliseconds}ms for stage stabilization...");
                Thread.Sleep(CameraMovementDelayInMilliseconds);

                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

                // Perform autofocus
                logger.Debug($"Performing autofocus for marker {markerIndex}...");
                autofocusShortcut.PerformAutofocus();
                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();
            }


            // Perform spiral search pattern
            for (int searchIndex = 0; searchIndex < searchPattern.Count; searchIndex++)
            {
                var (offsetX, offsetY) = searchPattern[searchIndex];

                // Calculate search position with offset
                Pos2D searchPos = new Pos2D(
                    markerPosition.X + Length.FromMicrometer(offsetX),
                    markerPosition.Y + Length.FromMicrometer(offsetY),
                    markerPosition.CoordinateSystem
                );

                logger.Debug($"Marker {markerIndex} - Trying spiral position {searchIndex + 1}/{searchPattern.Count} " +
                             $"at offset ({offsetX}, {offsetY}) µm");

                // Move camera to search position
                logger.Debug($"Moving camera to position: {searchPos}");
                var moveResult = moveCamToPos(searchPos);

                if (!moveResult.Item1)
                {
                    logger.Warn($"Failed to move camera to spiral position {searchIndex + 1} for marker {markerIndex}. " +
                               $"Continuing to next position...");
                    continue;
                }

                Pos2D actualPos = moveResult.Item2;
                logger.Debug($"Camera moved to: {actualPos}");

                // Wait for stage to stabilize
                logger.Debug($"Waiting {CameraMovementDelayInMilliseconds}ms for stage stabilization...");
                Thread.Sleep(CameraMovementDelayInMilliseconds);

                cancellationTokenMeasureAngle.ThrowIfCancellationRequested();

                // Run detection
                logger.Debug($"Running template detection for marker {markerIndex} at spiral position {searchIndex + 1}...");
                var detectionResult = TemplatePreprocessor.RunGreyscaleDetection4(
                    requiredByShortcuts.InstrumentController,
                    requiredByShortcuts.EnvironmentModel.DisplayManager,
                    requiredByShortcuts.DeviceManager,
                    cancellationTokenMeasureAngle,0.6);

                // Check if marker was detected
                if (detectionResult.IsDetected)
                {
                    logger.Info($"Marker {markerIndex} detected successfully at spiral position {searchIndex + 1} " +
                                $"(confidence: {detectionResult.Confidence:P1}, " +
                                $"offset: {detectionResult.OffsetInMicrometers})");

                    // Calculate marker position
                    Vector2D markerBotPosition =
                        requiredByShortcuts.EnvironmentModel.Bot.LatestXYZPos.ToXY().ToVector2D() +
                        detectionResult.OffsetInMicrometers;

                    Pos2D markerSubPosition = actualPos + detectionResult.OffsetInMicrometers;

                    return (markerBotPosition, markerSubPosition,
                        searchIndex != 0);
                }

                logger.Debug($"Marker {markerIndex} not detected at spiral position {searchIndex + 1}. " +
                             $"Continuing search...");
            }

            // If we exhausted all spiral positions without detecting the marker
            throw new InvalidOperationException(
                $"Marker {markerIndex} detection failed at all {searchPattern.Count} spiral search positions. " +
                $"Please ensure the marker is visible and within search range.\n" +
                $"Expected position: {markerPosition}\n" +
                $"Search pattern: Spiral with {700}µm horizontal and {290}µm vertical steps.");
        }

        /// <summary>
        /// Converts stage position to substrate coordinates
        /// </summary>
        private Pos2D ConvertToSubstrateCoordinates(Vector2D stagePosition, StageControlTool stageControlTool)
        {
            // Apply Top Camera Position Correction
            Length cameraPosX = stagePosition.X + requiredByShortcuts.Worktable.TopCameraOffset.X;
            Length cameraPosY = stagePosition.Y + requiredByShortcuts.Worktable.TopCameraOffset.Y;

            Pos2D substratePosition =
                stageControlTool.StageControlVM.ConvertCameraToSubstrateCoordinates(cameraPosX, cameraPosY);

            logger?.Debug($"Converted stage position ({stagePosition.X}, {stagePosition.Y}) " +
                         $"to substrate coordinates: {substratePosition}");

            return substratePosition;
        }

      

        /// <summary>
        /// Shows an error message to the user
        /// </summary>
        private void ShowErrorMessage(string title, string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CustomMessageBox.Show(
                    "Error",
                    message,
                    title,
                    MessageBoxButton.OK,
                    CustomMessageBoxImage.Error);
            });
        }
        #endregion

        public override void IsShortcutEnabled(bool isEnabled)
        {
            // Requires CreateControl to have run first; ISAbtn is null before then.
            ISAbtn.IsEnabled = isEnabled;
        }
    }
}
