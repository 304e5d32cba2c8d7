/*
 * Checks in the background whether the rail lubrication is overdue and posts a warning to the
 * status manager when it is. It reads the global settings XML, finds the lubrication node through
 * tag names held by the environment model, and compares the last lubrication timestamp with a day
 * threshold. Missing settings are only logged, while an unreadable date or any exception also
 * posts a warning message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.StatusManager;
using log4net;

namespace Telvanex.Services
{
    /// <summary>
    /// Service for checking equipment maintenance status such as rail lubrication
    /// </summary>
    public class EnvironmentMaintenanceChecker
    {
        /// <summary>
        /// The constructor rejects null for the three injected collaborators and obtains the logger
        /// itself.
        /// </summary>
        private readonly ILog logger;
        private readonly SettingsHandler settings;
        private readonly EnvironmentModel environmentModel;
        private readonly StatusManagerVM statusManager;

        /// <summary>
        /// Initializes a new instance of the EnvironmentMaintenanceChecker class.
        /// </summary>
        /// <param name="settingsHandler">The settings handler.</param>
        /// <param name="envModel">The environment model.</param>
        /// <param name="statusMgr">The status manager.</param>
        public EnvironmentMaintenanceChecker(SettingsHandler settingsHandler, EnvironmentModel envModel, StatusManagerVM statusMgr)
        {
            this.settings = settingsHandler ?? throw new ArgumentNullException(nameof(settingsHandler));
            this.environmentModel = envModel ?? throw new ArgumentNullException(nameof(envModel));
            this.statusManager = statusMgr ?? throw new ArgumentNullException(nameof(statusMgr));
            this.logger = LogFactory.GetLogger(typeof(EnvironmentMaintenanceChecker));
        }

        /// <summary>
        /// Checks if a rail lubrication is required and shows a status message if needed
        /// </summary>
        public void CheckRailLubricationStatus()
        {
            // Fire-and-forget: the method returns at once and the caller never sees a result or an
            // exception, since every failure is handled inside this delegate.
            Task.Run(delegate
            {
                try
                {
                    XmlDocument xmlData = settings.GetGlobalSettingsDocument();
                    if (xmlData == null)
                    {
                        logger.Warn("Global settings document is null, cannot check rail lubrication status");
                        return;
                    }

                    // The path is the root tag and node tag joined by "/", so root "A" and node
                    // "B" give "A/B"; SelectSingleNode returns only the first matching node.
                    string xmlPath = environmentModel.RailLubricationSettings.RootTag + "/" + environmentModel.RailLubricationSettings.RailLubricationNodeTag;
                    XmlNode railLubricationNode = xmlData.SelectSingleNode(xmlPath);

                    if (railLubricationNode == null)
                    {
                        logger.Warn("Rail lubrication settings node not found in configuration");
                        return;
                    }

                    // Keys are child element names; a repeated name keeps the text of its last
                    // occurrence because the indexer overwrites.
                    Dictionary<string, string> railLubricationData = new Dictionary<string, string>();
                    foreach (XmlNode parameter in railLubricationNode.ChildNodes)
                    {
                        railLubricationData[parameter.Name] = parameter.InnerText;
                    }

                    // Both the date and the threshold entries must exist, otherwise nothing is
                    // reported beyond the log warning.
                    if (!railLubricationData.ContainsKey(environmentModel.RailLubricationSettings.LastRailLubricationTag) ||
                        !railLubricationData.ContainsKey(environmentModel.RailLubricationSettings.MinimumDaysBeforeWarningTag))
                    {
                        logger.Warn("Required rail lubrication settings are missing");
                        return;
                    }

                    string lastRailLubricationDate = railLubricationData[environmentModel.RailLubricationSettings.LastRailLubricationTag];
                    // 'HH' is a 24-hour field, so hours 00 to 23 parse; any other format lands in
                    // the "status unknown" branch.
                    if (DateTime.TryParseExact(lastRailLubricationDate, "dd/MM/yyyy HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    {
                        // DateTime.Today is midnight, so a timestamp at 14:00 ten days back gives
                        // 9 days 10 hours, about 9.42 days; a future timestamp gives a negative
                        // value and no warning.
                        var timeSinceLastLubrication = (DateTime.Today - dt).TotalDays;
                        // A non-integer threshold makes int.Parse throw, which lands in the catch
                        // below and posts the "Unable to verify" message.
                        int daysBeforeWarning = int.Parse(railLubricationData[environmentModel.RailLubricationSettings.MinimumDaysBeforeWarningTag]);
                        // The comparison is strict: with a threshold of 30, exactly 30.0 days
                        // gives no warning while 30.4 does, shown as "30 days ago" because F0
                        // rounds.
                        if (timeSinceLastLubrication > daysBeforeWarning)
                        {
                            statusManager.AddMessage(new StatusMessage(MessageType.Warning,
                                $"Rail lubrication is required (last lubrication: {timeSinceLastLubrication:F0} days ago)", false));
                        }
                    }
                    else
                    {
                        logger.Warn("Failed to parse last rail lubrication date");
                        statusManager.AddMessage(new StatusMessage(MessageType.Warning,
                                $"Rail lubrication status unknown - please verify", false));
                    }
                }
                catch (Exception e)
                {
                    // Also catches failures from reading the settings document and the XPath
                    // lookup.
                    logger.Warn("An error occurred while checking if a rail lubrication is required", e);
                    statusManager.AddMessage(new StatusMessage(MessageType.Warning,
                        $"Unable to verify rail lubrication status", false));
                }
            });
        }
    }
}
