using System;
using Telvanex.DataManager;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.StatusManager;
using Telvanex.Tools;
using log4net;

namespace Telvanex.Services
{
    /// <summary>
    /// Service for loading all environment settings from various sources
    /// </summary>
    public class EnvironmentSettingsLoader
    {
        private readonly SettingsHandler settingsHandler;

        /// <summary>
        /// Initializes a new instance of the EnvironmentSettingsLoader class
        /// </summary>
        /// <param name="settings">The settings handler</param>
        public EnvironmentSettingsLoader(SettingsHandler settings)
        {
            settingsHandler = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Loads all environment settings from configuration files
        /// </summary>
        /// <param name="dataManager">The data manager</param>
        /// <param name="videoToolManager">The video tool manager</param>
        /// <param name="statusManager">The status manager</param>
        public void LoadAllSettings(DataManager.DataManager dataManager, VideoToolManager videoToolManager, StatusManagerVM statusManager)
        {
            // The video tool manager is not checked here and is passed on as given.
            if (dataManager == null)
            {
                throw new ArgumentNullException(nameof(dataManager));
            }

            if (statusManager == null)
            {
                throw new ArgumentNullException(nameof(statusManager));
            }

            // System settings load first and are the only step given the data and video tool
            // managers; the other files get only the status manager for reporting.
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
