/*
 * Adds an Autofocus button to the shortcut tools and runs a two-stage focus search when it is
 * clicked. CreateControl builds the button, and the click handler starts PerformAutofocus on a
 * worker thread. PerformAutofocus disables the panel, does a coarse sweep and then a finer search
 * around the best result, and re-enables the panel at the end. Work on UI elements goes through
 * the application dispatcher because the search does not run on the UI thread.
 */
using Telvanex.Classes;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools.ShortcutTools
{
    public class AutofocusShortcut : BaseShortcut, IShortcutTool
    {
        #region Private fields

        private readonly log4net.ILog logger;
        /// <summary>
        /// Supplies the device manager, instrument controller, image processing, settings and
        /// substrate name that the methods read.
        /// </summary>
        IRequiredByShortcuts RequiredByShortcuts;

        private DockPanel panel;
        /// <summary>
        /// Stays null until CreateControl runs; PerformAutofocus swaps its tooltip when lens
        /// current editing is unavailable.
        /// </summary>
        private Button btn;
        #endregion

        public AutofocusShortcut(IRequiredByShortcuts requiredByShortcuts)
        {
            RequiredByShortcuts = requiredByShortcuts;
            logger = Shared.Logging.LogFactory.GetLogger(typeof(AutofocusShortcut));
        }

        #region Control helpers

        private object CreateToolTip()
        {
            ToolTip toolTip = new ToolTip();

            var sPanel = new StackPanel
            {
                Orientation = Orientation.Vertical
            };
            sPanel.Children.Add(CreateToolTipLine("Autofocus"));

            toolTip.Content = sPanel;
            return toolTip;
        }
        #endregion

        #region Code behind

        /// <summary>
        /// Runs on a thread-pool thread started by Btn_Click, so every UI change is marshalled
        /// through Dispatcher.Invoke.
        /// </summary>
        public void PerformAutofocus()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() => IsShortcutEnabled(false));

                // Without a lens current accessor the button tooltip explains why, and the method
                // returns early; the finally block still re-enables the panel.
                if (RequiredByShortcuts.DeviceManager.Microscope.LensCurrentAccessor == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                    var toolTip = new ToolTip();

                    var sPanel = new StackPanel
                    {
                        Orientation = Orientation.Vertical
                    };
                    sPanel.Children.Add(CreateToolTipLine("Lens current editing is not available"));
                    toolTip.Content = sPanel;
                    this.btn.ToolTip = toolTip;
                    });
                    return;
                }

                // The bottom camera uses a sweep from -45 over a range of 60 in 10 bins with
                // BrightnessChange scoring. Any other camera uses -180, 80 and 15 bins with
                // Tenengrad.
                if (RequiredByShortcuts.InstrumentController.ActiveCamera == Settings.CameraPositions.Bottom)
                {
                    double coarseStart = -45;
                    double coarseRangeSize = 60;
                    int numBins = 10;
                    bool keepRunning = true;

                    // keepRunning is passed by reference and is never cleared here, so neither
                    // search is stopped from this method.
                    var bestFocus = RequiredByShortcuts.ImageProcessingClass.FindPeakIndexBySweep(coarseStart, coarseRangeSize, numBins,
                        SharpnessAlgorithm.BrightnessChange, ref keepRunning);

                    // The second search is centred on Item2 of the sweep result with half-width
                    // Item3. For example, Item2 = -20 and Item3 = 3 gives bounds -23 and -17, with
                    // 6 as the third argument.
                    RequiredByShortcuts.ImageProcessingClass.FindPeakIndex(bestFocus.Item2 - bestFocus.Item3, bestFocus.Item2 + bestFocus.Item3, 2 * bestFocus.Item3,
                       SharpnessAlgorithm.BrightnessChange, ref keepRunning);
                }
                else
                {
                    double coarseStart = -180;
                    double coarseRangeSize = 80;
                    int numBins = 15;
                    bool keepRunning = true;

                    var bestFocus = RequiredByShortcuts.ImageProcessingClass.FindPeakIndexBySweep(coarseStart, coarseRangeSize, numBins,
                        SharpnessAlgorithm.Tenengrad, ref keepRunning);

                    RequiredByShortcuts.ImageProcessingClass.FindPeakIndex(bestFocus.Item2 - bestFocus.Item3, bestFocus.Item2 + bestFocus.Item3, 2 * bestFocus.Item3,
                       SharpnessAlgorithm.Tenengrad, ref keepRunning);
                }
            }
            catch (Exception ex)
            {
                // Any exception from either search is logged and shown in an error dialog on the
                // UI thread.
                logger.Error("Sharpen image failed", ex);
                Application.Current.Dispatcher.Invoke(() => Telvanex.Controls.Dialogs.CustomMessageBox.Show("Sharpen image failed:\n" + ex.Message, "Error", MessageBoxButton.OK, Controls.Dialogs.CustomMessageBoxImage.Error));
            }
            finally
            {
                Application.Current.Dispatcher.Invoke(() => IsShortcutEnabled(true));
            }
        }

        private void TakeScreenshotVideoView()
        {
            // Builds the folder BaseExportDirectory/Substrate logs/<substrate name>;
            // CreateDirectory does nothing if the folder already exists.
            var path = System.IO.Path.Combine(RequiredByShortcuts.Settings.SystemSettings.BaseExportDirectory, "Substrate logs", RequiredByShortcuts.SubstrateNameClass.SubstrateName);
            Directory.CreateDirectory(path);
            string name = "Marker_AF_" + RequiredByShortcuts.SubstrateNameClass.SubstrateName;
            Shared.Classes.SharedFunctions.ExportImageAction(RequiredByShortcuts.VideoControlVM.TakeImageVideoView, path, name);
        }
        #endregion

        public UIElement CreateControl()
        {
            panel = CreateDockPanel();

            DockPanel bottomPanel = new DockPanel();

            btn = CreateShortcutButton("Autofocus");
            btn.Click += Btn_Click;
            btn.ToolTip = CreateToolTip();
            // Keeps the tooltip visible while the panel is disabled during a run.
            ToolTipService.SetShowOnDisabled(btn, true);
            btn.HorizontalContentAlignment = HorizontalAlignment.Center;
            btn.VerticalContentAlignment = VerticalAlignment.Center;
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            bottomPanel.Children.Add(btn);

            DockChildControl(panel, bottomPanel);

            return panel;
        }

        public override void IsShortcutEnabled(bool isEnabled)
        {
            // The null check covers calls made before CreateControl has built the panel.
            if (panel != null)
            {
                panel.IsEnabled = isEnabled;
            }
        }

        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the search off the UI thread so the window stays responsive while it runs.
            Task.Run(() =>
            {
                PerformAutofocus();
            });
        }
        public void ExecuteOnFirstOpening()
        {
        }
    }
}
