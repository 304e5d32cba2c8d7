/*
 * Guides the user through aligning the probe with the bottom camera. A crosshair click or an
 * automatic probe-centre search produces a candidate stage-to-probe offset, and OK stores it in
 * the bot settings and the worktable. PrepareUI shows the selector and preview tools, builds the
 * sharpen and auto-center commands once, starts the candidate equal to the stored offset and
 * enables the commands from the probe, plate and tip checks. Both commands do their work on a
 * background task and send dialogs and overlay changes to the UI dispatcher. PerformAction asks
 * before committing a candidate more than 1 mm from the bottom camera offset, and ResetUI undoes
 * the setup and clears runWhile.
 */
using Telvanex.Classes;
using Telvanex.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Controls.Overlay;
using Telvanex.Settings;
using Telvanex.Shared.Classes;
using Telvanex.Shared.Commands;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Telvanex.Actions
{
    /// <summary>
    /// Repeatable bottom-camera action with an OK button; an instance keeps its commands and
    /// environment across runs, because PrepareUI builds them only on its first call.
    /// </summary>
    public class InitialCalibrationOffsetAction : CameraDependentAction
    {
        /// <summary>
        /// Captured on the first PrepareUI call and not replaced later, so the commands and
        /// CurrentStageToProbeOffset keep using this environment.
        /// </summary>
        private Environment environment;

        private readonly ILog logger;
        private DisplayManager displayManager;
        private ContentScaler crossContentScaler;
        /// <summary>
        /// Set once the commands exist; being public, it can also be read or cleared from outside.
        /// </summary>
        public bool isInitialized;
        private string autoCenterTooltip;
        private string sharpenTooltip;
        private bool isLoading;

        /// <summary>
        /// Handed by reference to the focus searches; PrepareUI sets it true and ResetUI sets it
        /// false, and since a ref to a field aliases it, a search still running can see that
        /// change.
        /// </summary>
        bool runWhile = true;

        protected ScaledPreviewTool previewTool;
        private ScaledContent scaledContent;
        /// <summary>
        /// Candidate offset shown to the user; it stays apart from the stored setting until
        /// PerformAction copies it over.
        /// </summary>
        private Vector2D stageToProbeOffset;

        public InitialCalibrationOffsetAction() 
            : base("Align Probe", CameraPositions.Bottom)
        {
            IsRepeatable = true;
            ShowOkButton = true;
            logger = LogFactory.GetLogger(typeof(InitialCalibrationOffsetAction));
        }

        public string AutoCenterTooltip
        {
            get { return autoCenterTooltip; }
            private set
            {
                // Equal-value guard skips the notification, so bindings are not refreshed for
                // unchanged text.
                if (autoCenterTooltip == value) return;
                autoCenterTooltip = value;
                NotifyPropertyChanged(nameof(AutoCenterTooltip));
            }
        }

        public string SharpenTooltip
        {
            get { return sharpenTooltip; }
            private set
            {
                if (sharpenTooltip == value) return;
                sharpenTooltip = value;
                NotifyPropertyChanged(nameof(SharpenTooltip));
            }
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            var selectorTool = e.ToolPool.GetTool<SelectorTool>();
            selectorTool.Show();
            // Subscribed on every PrepareUI and removed in ResetUI, so each run pairs one handler
            // with one reset.
            selectorTool.LeftMouseButtonUp += SelectorTool_PositionSelected;

            // Commands are built only once; their lambdas capture the e and selectorTool of this
            // first call.
            if (!isInitialized)
            {
                environment = e;
                displayManager = e.EnvironmentModel.DisplayManager;

                SharpenImageCommand = new AutoResetDelegateCommand(_ =>
                {
                    // The coarse sweep and fine search run on a thread-pool task so the UI stays
                    // responsive; the command is disabled at the start and re-enabled in finally,
                    // even when the search throws.
                    Task.Run(() =>
                    {
                        try
                        {
                            SharpenImageCommand.Disable();

                            // These bounds and the step size feed the coarse sweep. Its second
                            // result is the peak position and its third sets the fine window. For
                            // example, maxPos 15 and step 5 give a fine pass from 10 to 20 with
                            // 10 as its third argument.
                            double lowerbound = -45;
                            double rangeSize = 60;
                            int pointCount = 10;

                            (_, double maxPos, double step) = environment.ImageProcessingClass.FindPeakIndexBySweep(lowerbound, rangeSize, pointCount, SharpnessAlgorithm.BrightnessChange, ref runWhile);

                            environment.ImageProcessingClass.FindPeakIndex(maxPos - step, (maxPos + step), 2 * step, SharpnessAlgorithm.BrightnessChange, ref runWhile);
                            // Development builds save a video-view snapshot after focusing.
                            if (environment.EnvironmentModel.Flavor == SoftwareFlavor.Development)
                            {
                                TakeScreenshotVideoViewMarker(environment);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Sharpen image failed", ex);
                            // The dialog goes through the dispatcher because this code runs off
                            // the UI thread.
                            Application.Current.Dispatcher.Invoke(() => CustomMessageBox.Show("Sharpen image failed:\n" + ex.Message, "Error", MessageBoxButton.OK, CustomMessageBoxImage.Error, ""));
                        }
                        finally
                        {
                            SharpenImageCommand.Enable();
                        }
                    });
                }, Application.Current.Dispatcher);

                AutoCenterCommand = new AutoResetDelegateCommand(_ =>
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            AutoCenterCommand.Disable();
                            Pos2D PositionCenterOfProbe = new Pos2D();
                            // Clears a cross left by an earlier run before searching again.
                            RemovePreview();
                            Pos2D measuredProbeOffset;
                            Pos2D differenceBetweenCenterOfStageAndProbeCenter;
                            // PositionCenterOfProbe is filled by ref with the probe position in
                            // stage coordinates, as the log below reports; the out values give the
                            // measured offset and the stage-centre difference.
                            if (environment.ImageProcessingClass.FindProbeCenter(ref PositionCenterOfProbe, out measuredProbeOffset, out differenceBetweenCenterOfStageAndProbeCenter))
                            {
                                logger.Info($"Calculated probe offset: {measuredProbeOffset.X.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture)} um, {measuredProbeOffset.Y.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture)} um. Calculated location of probe in stage coordinates: {PositionCenterOfProbe.X.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture)} um, {PositionCenterOfProbe.Y.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture)} um.");

                                // Logs the offset implied by the current settings next to the
                                // measured one for comparison.
                                var probeOrigin = environment.Worktable.ProbeCoordinates.Origin;
                                var offsetFromProbeOffset = probeOrigin.To(environment.Worktable.StageCoordinates);
                                logger.Info($"Probe offset from current settings: {offsetFromProbeOffset.X.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture)} um, {offsetFromProbeOffset.Y.ToMicrometer().ToString("F3", CultureInfo.InvariantCulture)} um");

                                // The cross is a WPF element, so creating it and adding it to the
                                // preview happen on the UI thread.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    var redCross = new RedCross();
                                    crossContentScaler = new ContentScaler
                                    {
                                        Content = redCross,
                                        Scaling = new ContentScalerVM(displayManager, true),
                                        DesiredWidth = Length.FromMicrometer(40),
                                        DesiredHeight = Length.FromMicrometer(40),
                                        Opacity = 0.7,
                                    };

                                    // The anchor vector is half the cross size on each axis, which
                                    // is (-20 µm, 20 µm) for this 40 µm cross.
                                    scaledContent = previewTool.AddContent(
                                        crossContentScaler,
                                        PositionCenterOfProbe,
                                        new Vector2D(-crossContentScaler.DesiredWidth / 2, crossContentScaler.DesiredHeight / 2)
                                    );
                                });

                                previewTool.Show();
                            }

                            // These two lines run whether or not FindProbeCenter returned true,
                            // and both use differenceBetweenCenterOfStageAndProbeCenter.
                            selectorTool.SetSelectorOffsetSafe(differenceBetweenCenterOfStageAndProbeCenter.ToVector2D());
                            // Turns the found difference into a candidate offset the same way a
                            // manual click does in SelectorTool_PositionSelected.
                            StageToProbeOffset = environment.Worktable.CalculateStageToProbeOffset(differenceBetweenCenterOfStageAndProbeCenter.ToVector2D());

                            if (e.EnvironmentModel.Flavor == SoftwareFlavor.Development)
                            {
                                TakeScreenshotVideoViewTipOffset(e);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Auto-center failed", ex);
                            Application.Current.Dispatcher.Invoke(() => CustomMessageBox.Show("Auto-center failed:\n" + ex.Message, "Error", MessageBoxButton.OK, CustomMessageBoxImage.Error, ""));
                        }
                        finally
                        {
                            // Re-enable only after work completes
                            AutoCenterCommand.Enable();
                        }
                    });
                }, Application.Current.Dispatcher);

                isInitialized = true;
            }

            // Camera and microscope are readied on every run, not only the first.
            e.DeviceManager.EnsureVideoFeedReady();
            e.DeviceManager.EnsureMicroscopeIsReady();

            // The candidate starts equal to the stored offset, so StageToProbeOffsetDifference
            // reads (0, 0) until the user clicks or auto-centers.
            StageToProbeOffset = CurrentStageToProbeOffset;
            Description = new InitialCalibrationOffsetDescription { DataContext = this };

            runWhile = true;

            // Runs after the commands and description exist; throwing here leaves them in place
            // but skips showing the preview and updating the tooltips.
            if (!e.EnvironmentModel.DisplayManager.HasValues)
            {
                throw new Exception("Cannot determine size information of shown content");
            }

            previewTool = e.ToolPool.GetTool<ScaledPreviewTool>();
            previewTool.Show();

            UpdateCommandTooltips(e);

            CurrentState = "Mark the probe with the crosshair and press OK to confirm.";
        }

        public bool IsLoading
        {
            get { return isLoading; }
            set
            {
                isLoading = value;
                NotifyPropertyChanged(nameof(IsLoading));
            }
        }

        public AutoResetDelegateCommand SharpenImageCommand { get; protected set; }
        public AutoResetDelegateCommand AutoCenterCommand { get; protected set; }

        /// <summary>
        /// Sets command availability from three checks. Any check that throws counts as false, and
        /// the tip check runs only when the first two pass, so a missing probe also lists the tip
        /// reason. For example, a probe present with a right plate that is not 12-well gives
        /// "Disabled: right plate is not a 12‑well plate; tip not in a sample area."
        /// </summary>
        private void UpdateCommandTooltips(Environment e)
        {
            bool probePresent = false;
            bool rightIs12 = false;
            bool tipInArea = false;

            try { probePresent = e?.EnvironmentModel?.Bot?.IsProbePresent() == true; } catch { probePresent = false; }
            try { rightIs12 = e?.Worktable?.RightPlate?.Is12WellPlate == true; } catch { rightIs12 = false; }
            try { tipInArea = probePresent && rightIs12 && e.Worktable.IsTipInSampleArea(e.EnvironmentModel.Bot); } catch { tipInArea = false; }

            if (probePresent && rightIs12 && tipInArea)
            {
                AutoCenterCommand.Enable();
                SharpenImageCommand.Enable();

                AutoCenterTooltip = "Select aperture with crosshair and then click to store coordinates and snapshot.";
                SharpenTooltip = "Sharpening is available.";
            }
            else
            {
                AutoCenterCommand.Disable();
                SharpenImageCommand.Disable();

                var reasons = new List<string>();
                if (!probePresent) reasons.Add("probe not present");
                if (!rightIs12) reasons.Add("right plate is not a 12‑well plate");
                if (!tipInArea) reasons.Add("tip not in a sample area");

                var tip = reasons.Count == 0
                    ? "Command unavailable."
                    : "Disabled: " + string.Join("; ", reasons) + ".";

                AutoCenterTooltip = tip;
                SharpenTooltip = tip;
            }
        }

        /// <summary>
        /// Returns at once when no cross is shown; otherwise it removes the cross on the UI thread,
        /// since the auto-center task calls this from a worker thread.
        /// </summary>
        public void RemovePreview()
        {
            if (scaledContent == null)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                previewTool.RemoveContent(scaledContent);
                scaledContent = null;
            });
        }

        public Vector2D StageToProbeOffset
        {
            get { return stageToProbeOffset; }
            // Also raises the difference property, because that value is derived from this one.
            private set
            {
                stageToProbeOffset = value;
                NotifyPropertyChanged(nameof(StageToProbeOffset));
                NotifyPropertyChanged(nameof(StageToProbeOffsetDifference));
            }
        }

        public Vector2D CurrentStageToProbeOffset
        {
            // Reads and writes the bot settings object directly, so the setter changes the stored
            // probe offset; it relies on environment having been set by PrepareUI.
            get { return environment.DeviceManager.Settings.BotSettings.ProbeOffset; }
            private set
            {
                environment.DeviceManager.Settings.BotSettings.ProbeOffset = value;
                NotifyPropertyChanged(nameof(CurrentStageToProbeOffset));
                NotifyPropertyChanged(nameof(StageToProbeOffsetDifference));
            }
        }

        public Vector2D StageToProbeOffsetDifference
        {
            get
            {
                // Example: a candidate of (12.5, 3.0) mm and a stored offset of (12.0, 3.2) mm
                // give (0.5, -0.2) mm.
                return new Vector2D(
                    StageToProbeOffset.X - CurrentStageToProbeOffset.X,
                    StageToProbeOffset.Y - CurrentStageToProbeOffset.Y);
            }
        }

        private void TakeScreenshotVideoViewTipOffset(Environment e)
        {
            // Saves the video view to the substrate's log folder under BaseExportDirectory, naming
            // the file from the ion tip ID and substrate name.
            string exportLocation = Path.Combine(e.Settings.SystemSettings.BaseExportDirectory, "Substrate logs", e.SubstrateNameClass.SubstrateName);
            string exportFilename = "TipOffset_" + e.Settings.CantileverSettings.IontipID + "_" + e.SubstrateNameClass.SubstrateName;
            SharedFunctions.ExportImageAction(e.VideoControlVM.TakeImageVideoView, exportLocation, exportFilename);
        }

        private void TakeScreenshotVideoViewMarker(Environment e)
        {
            string exportLocation = Path.Combine(e.Settings.SystemSettings.BaseExportDirectory, "Substrate logs", e.SubstrateNameClass.SubstrateName);
            // Creates the folder first; CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(exportLocation);
            string exportFilename = "Marker_AF_" + e.SubstrateNameClass.SubstrateName;
            SharedFunctions.ExportImageAction(e.VideoControlVM.TakeImageVideoView, exportLocation, exportFilename);
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);

            // Euclidean distance in millimetres between the candidate and BottomCameraOffset;
            // above 1 mm the user must confirm. Example: (10.6, 0.8) against (10.0, 0.0) gives
            // sqrt(0.36 + 0.64) = 1.0, which is not above 1, so it applies without asking.
            if (Math.Sqrt(Math.Pow(StageToProbeOffset.X.ToMillimeter() - e.DeviceManager.Settings.BotSettings.BottomCameraOffset.X.ToMillimeter(), 2) + Math.Pow(StageToProbeOffset.Y.ToMillimeter() - e.DeviceManager.Settings.BotSettings.BottomCameraOffset.Y.ToMillimeter(), 2)) > 1)
            {
                if (AskUser("Yes", "No", $"The new values ({StageToProbeOffset}) for the probe offset are outside the recommended scope, do you wish to apply them?", false) == "Yes")
                {
                    // Assigning the property writes the setting, and SetProbeOffset then passes
                    // the same value to the worktable.
                    CurrentStageToProbeOffset = StageToProbeOffset;
                    e.Worktable.SetProbeOffset(CurrentStageToProbeOffset);

                    logger.Debug("The new probe offset has been set to: " + CurrentStageToProbeOffset.ToString());
                }
                else
                {
                    logger.Debug("The new probe offset was not applied");
                }
            }
            else
            {
                CurrentStageToProbeOffset = StageToProbeOffset;
                e.Worktable.SetProbeOffset(CurrentStageToProbeOffset);

                logger.Debug("The new probe offset has been set to: " + CurrentStageToProbeOffset.ToString());
            }

        }

        protected override void ResetUI(Environment e)
        {
            // Tears down what PrepareUI set up: the cross, the selector handler and both tools,
            // then the run flag.
            RemovePreview();
            var selectorTool = e.ToolPool.GetTool<SelectorTool>();
            selectorTool.LeftMouseButtonUp -= SelectorTool_PositionSelected;
            selectorTool.Hide();
            previewTool.Hide();

            runWhile = false;

            base.ResetUI(e);
        }

        private Vector2D ReadOffset(ToolPool toolPool)
        {
            SelectorTool selectorTool = toolPool.GetTool<SelectorTool>();
            return selectorTool.GetSelectorOffset();
        }

        /// <summary>
        /// Each left-button release turns the selector offset, via the worktable, into a new
        /// candidate offset.
        /// </summary>
        private void SelectorTool_PositionSelected(object sender, SelectorTool.PositionSelectedEventArgs e)
        {
            StageToProbeOffset = environment.Worktable.CalculateStageToProbeOffset(e.Offset);
        }
    }
}
