/*
 * Checks on a background task whether the rails need lubrication. It reads a last-lubrication
 * timestamp and a warning threshold in days from child elements of a lubrication node in the
 * global settings XML, using tag names taken from the environment model's RailLubricationSettings.
 * A warning goes to the status manager when the elapsed days exceed the threshold, when the
 * timestamp cannot be parsed, or when an exception escapes. A missing document, node or required
 * tag is only logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Threading.Tasks;
using Telvanex.Shared.Logging;
using Telvanex.Settings;
using Telvanex.StatusManager;
using log4net;

namespace Telvanex.Services
{
    /// <summary>
    /// Handles maintenance checks and reminders for the application.
    /// </summary>
    public class EnvironmentMaintenanceChecker
    {
        private readonly ILog logger;
        private readonly SettingsHandler settings;
        private readonly EnvironmentModel environmentModel;
        private readonly StatusManagerVM statusManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentMaintenanceChecker"/> class.
        /// </summary>
        /// <param name="settingsHandler">Application settings handler.</param>
        /// <param name="envModel">Environment model instance.</param>
        /// <param name="statusMgr">Status manager instance.</param>
        public EnvironmentMaintenanceChecker(SettingsHandler settingsHandler, EnvironmentModel envModel, StatusManagerVM statusMgr)
        {
            this.settings = settingsHandler ?? throw new ArgumentNullException(nameof(settingsHandler));
            this.environmentModel = envModel ?? throw new ArgumentNullException(nameof(envModel));
            this.statusManager = statusMgr ?? throw new ArgumentNullException(nameof(statusMgr));
            
            this.logger = LogFactory.GetLogger(typeof(EnvironmentMaintenanceChecker));
        }

        /// <summary>
        /// Checks if rail lubrication is due and shows an appropriate reminder.
        /// </summary>
        public void CheckRailLubricationStatus()
        {
            // The call returns at once, and its result reaches the user only through status
            // messages and log entries, so a caller cannot await the outcome.
            Task.Run(() =>
            {
                try
                {
                    XmlDocument globalSettings = this.settings.GetGlobalSettingsDocument();
                    if (globalSettings == null)
                    {
                        this.logger.Warn("Global settings document is null, cannot check rail lubrication status");
                        return;
                    }

                    // The XPath is built as a relative path from the document node, so RootTag
                    // must name the document's root element for the node to be found.
                    var lubricationSettingsNode = globalSettings.SelectSingleNode(
                        this.environmentModel.RailLubricationSettings.RootTag + "/" +
                        this.environmentModel.RailLubricationSettings.RailLubricationNodeTag);

                    if (lubricationSettingsNode == null)
                    {
                        this.logger.Warn("Rail lubrication settings node not found in configuration");
                        return;
                    }

                    // If two children share a tag name, the later one's text wins, because the
                    // indexer overwrites the earlier entry.
                    var lubricationValues = new Dictionary<string, string>();
                    foreach (XmlNode childNode in lubricationSettingsNode.ChildNodes)
                    {
                        lubricationValues[childNode.Name] = childNode.InnerText;
                    }

                    if (!lubricationValues.ContainsKey(this.environmentModel.RailLubricationSettings.LastRailLubricationTag) ||
                        !lubricationValues.ContainsKey(this.environmentModel.RailLubricationSettings.MinimumDaysBeforeWarningTag))
                    {
                        this.logger.Warn("Required rail lubrication settings are missing");
                        return;
                    }

                    DateTime lastMaintenance;
                    // HH is the 24-hour field, so hours 00 to 23 parse; any other format yields the
                    // "status unknown" message. The slashes are literal under the invariant culture.
                    if (DateTime.TryParseExact(
                        lubricationValues[this.environmentModel.RailLubricationSettings.LastRailLubricationTag],
                        "dd/MM/yyyy HH:mm:ss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out lastMaintenance))
                    {
                        // DateTime.Today is midnight, so the time of day in the stored stamp makes
                        // the result fractional. A stamp at 08:00 three days before today gives
                        // 2.67 days.
                        double daysSinceLubrication = (DateTime.Today - lastMaintenance).TotalDays;
                        // int.Parse throws on a threshold that is not an integer, and the catch
                        // below turns that into the "Unable to verify" warning.
                        int minWarningAfterDays = int.Parse(
                            lubricationValues[this.environmentModel.RailLubricationSettings.MinimumDaysBeforeWarningTag]);
                        
                        // The comparison is strict. With a threshold of 30, exactly 30.0 days
                        // gives no warning, while 30.5 days does.
                        if (daysSinceLubrication > minWarningAfterDays)
                        {
                            // Each run that finds the rails overdue adds one more message. The
                            // message shows the elapsed days with no decimals through the F0
                            // format.
                            this.statusManager.AddMessage(new StatusMessage(
                                MessageType.Warning,
                                $"Rail lubrication is required (last lubrication: {daysSinceLubrication:F0} days ago)",
                                false));
                        }
                    }
                    else
                    {
                        this.logger.Warn("Failed to parse last rail lubrication date");
                        this.statusManager.AddMessage(new StatusMessage(
                            MessageType.Warning,
                            "Rail lubrication status unknown - please verify",
                            false));
                    }
                }
                catch (Exception e)
                {
                    // This also catches XPath errors from SelectSingleNode. All of these are
                    // logged at Warn level, not Error, and a status warning is still added.
                    this.logger.Warn("An error occurred while checking if a rail lubrication is required", e);
                    this.statusManager.AddMessage(new StatusMessage(
                        MessageType.Warning,
                        "Unable to verify rail lubrication status",
                        false));
                }
            });
        }
    }
}
