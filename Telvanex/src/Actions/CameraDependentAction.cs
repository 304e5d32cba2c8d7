/*
 * Base for interactive actions that need a particular camera, switching to it when the action's UI
 * is prepared.
 */
using System;
using Telvanex.Settings;

namespace Telvanex.Actions
{
    public abstract class CameraDependentAction : InteractiveAction
    {
        protected CameraDependentAction(string name, CameraPositions requiredCamera)
            : base(name)
        {
            this.requiredCam = requiredCamera;
        }

        private readonly CameraPositions requiredCam;

        /// <summary>
        /// Sets the required Camera Position with the InstrumentController.
        /// </summary>
        public static void ActivateCamera(DisplayManager displayManager, Telvanex.InstrumentController.InstrumentController instrumentController, CameraPositions requiredCam)
        {
            // Missing display values are an error, checked before whether the instrument can
            // switch cameras at all.
            if (!displayManager.HasValues)
            {
                throw new Exception("Not all optical components are connected");
            }
            // Instruments without camera switching keep the current camera and no error is raised.
            if(!instrumentController.SupportCamSwitches) { return; }
            instrumentController.ToCam(requiredCam);
        }

        protected override void PrepareUI(Environment e)
        {
            // The base preparation runs first, so the description and state are already reset if
            // activation throws.
            base.PrepareUI(e);
            ActivateCamera(e.EnvironmentModel.DisplayManager, e.InstrumentController, requiredCam);
        }
    }
}
