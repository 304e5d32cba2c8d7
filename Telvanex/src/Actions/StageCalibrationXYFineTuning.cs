/*
 * Fine-tunes the bottom camera offset by letting the user mark the probe with a crosshair.
 * PrepareUI requires a ready video feed and microscope, plus size information from the display
 * manager, then shows the selector tool. PerformAction reads the selector's offset on the UI
 * thread and subtracts it from the stored BottomCameraOffset. It saves the result only if the user
 * confirms, and a restart is needed before it takes effect. ResetUI hides the selector before the
 * base reset, and the action can be repeated.
 */
using Telvanex.Settings;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using System;
using System.Windows;

namespace Telvanex.Actions
{
    public class StageCalibrationXYFineTuning : CameraDependentAction
    {
        public StageCalibrationXYFineTuning()
            : base("Stage Calibration (XY) (fine)", CameraPositions.Bottom)
        {
            this.IsRepeatable = true;
            this.ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            e.DeviceManager.EnsureVideoFeedReady();
            e.DeviceManager.EnsureMicroscopeIsReady();

            // Without display size data the selector offset cannot be measured, so preparation
            // stops here.
            if (!e.EnvironmentModel.DisplayManager.HasValues)
                throw new Exception("Cannot determine size information of shown content");

            e.ToolPool.GetTool<SelectorTool>().Show();

            CurrentState = "Mark the probe with the crosshair and press OK to confirm.";
        }


        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);


            // Read offset
            Vector2D posOffset = default(Vector2D);
            // The selector tool is read through the application dispatcher; the lambda writes its
            // result into the captured local.
            Application.Current.Dispatcher.Invoke(() => posOffset = ReadOffset(e.ToolPool));

            // Example: a stored offset of (1.0, 2.0) mm minus a selector offset of (0.1, -0.2) mm
            // gives (0.9, 2.2) mm.
            Vector2D newOffset = e.DeviceManager.Settings.BotSettings.BottomCameraOffset - posOffset;
            if (AskUser("Yes", "No", $"Do you want to apply the new offset of {newOffset}? The currently active offset is {e.DeviceManager.Settings.BotSettings.BottomCameraOffset}.") == "Yes")
            {
                e.DeviceManager.Settings.BotSettings.BottomCameraOffset = newOffset;
                AskUser("Please restart the software to apply the new offset.");
            }
        }

        protected override void ResetUI(Environment e)
        {
            e.ToolPool.GetTool<SelectorTool>().Hide();
            base.ResetUI(e);
        }

        private Vector2D ReadOffset(ToolPool toolPool)
        {
            return toolPool.GetTool<SelectorTool>().GetSelectorOffset();
        }
    }
}
