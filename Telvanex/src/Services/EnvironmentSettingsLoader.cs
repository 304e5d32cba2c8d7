/*
 * Loads every settings group through the shared SettingsHandler in one fixed sequence. The status
 * manager is passed to each loader so that each one can report there.
 */
using System;
using Telvanex.DataManager;
using Telvanex.Settings;
using Telvanex.StatusManager;
using Telvanex.Tools;

namespace Telvanex.Services
{
    /// <summary>
    /// Handles loading various settings and configurations.
    /// </summary>
    public class EnvironmentSettingsLoader
    {
        private readonly SettingsHandler settingsHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentSettingsLoader"/> class.
        /// </summary>
        /// <param name="settings">Application settings handler.</param>
        public EnvironmentSettingsLoader(SettingsHandler settings)
        {
            this.settingsHandler = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Loads all application settings.
        /// </summary>
        public void LoadAllSettings(DataManager.DataManager dataManager, VideoToolManager videoToolManager, StatusManagerVM statusManager)
        {
            // dataManager and statusManager are rejected when null, while videoToolManager is
            // passed on as given.
            if (dataManager == null)
                throw new ArgumentNullException(nameof(dataManager));
            if (statusManager == null)
                throw new ArgumentNullException(nameof(statusManager));

            // System settings load first, and they are the only group that receives the data and
            // video tool managers. An exception from any loader stops every loader after it.
            settingsHandler.LoadSystemSettings(dataManager, videoToolManager, statusManager);
            settingsHandler.LoadPrinter3DSettings(statusManager);
            settingsHandler.LoadMappingSettings(statusManager);
            settingsHandler.LoadCantileverSettings(statusManager);
            settingsHandler.LoadChamberSettings(statusManager);
            settingsHandler.LoadIontipFlowMonitoringSettings(statusManager);
            settingsHandler.LoadLocationsInFileSystem(statusManager);
        }
    }
}
