using Telvanex.Shared;

namespace Telvanex.Actions
{
    /// <summary>
    /// Stores a time-stamped copy of the global settings file (with the calibrations) in the backup folder.
    /// </summary>
    public class BackupSettings : ActionBase
    {
        public BackupSettings() : base("Store Settings")
        {
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = "A copy of the settings is stored in the backup folder.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            string fileName = "GlobalSettings_" + System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".xml";
            e.Settings.BackupSettingsFile(fileName, DriverSettingsType.Global);
            CurrentState = "Stored " + fileName + ".";
        }
    }
}
