using System;

namespace Telvanex.Actions
{
    /// <summary>
    /// Displays the current (active) lens settings.
    /// </summary>
    public class ShowLensSettings : ActionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShowLensSettings"/> class.
        /// </summary>
        public ShowLensSettings()
            : base("Current Lens Settings")
        {
        }

        /// <summary>
        /// <see cref="ActionBase.PrepareUI(Environment)"/>
        /// </summary>
        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            // The microscope must be ready before its active configuration is read, because that
            // configuration object itself becomes the shown description.
            e.DeviceManager.EnsureMicroscopeIsReady();
            Description = e.DeviceManager.Microscope.ActiveConfiguration;
        }
    }
}
