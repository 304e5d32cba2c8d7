using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Telvanex;
using Telvanex.Classes;
using Telvanex.Controls.Dialogs;
using Telvanex.Shared.Logging;
using Telvanex.Settings;
using log4net;

namespace Telvanex.Services
{
    /// <summary>
    /// Handles dialog interactions and user input collection for the environment.
    /// </summary>
    public class EnvironmentDialogService
    {
        /// <summary>
        /// This is the description of the placeholder chamber with ID 0, returned when the database
        /// yields no chambers.
        /// </summary>
        private const string DefaultChamberIDDescription = "00";
        private readonly ILog logger;
        private readonly SettingsHandler settings;
        private readonly EnvironmentModel environmentModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentDialogService"/> class.
        /// </summary>
        /// <param name="settingsHandler">Application settings handler.</param>
        /// <param name="envModel">Environment model instance.</param>
        public EnvironmentDialogService(SettingsHandler settingsHandler, EnvironmentModel envModel)
        {
            this.settings = settingsHandler ?? throw new ArgumentNullException(nameof(settingsHandler));
            this.environmentModel = envModel ?? throw new ArgumentNullException(nameof(envModel));
            
            this.logger = LogFactory.GetLogger(typeof(EnvironmentDialogService));
        }

        /// <summary>
        /// Shows a dialog to collect the CERES serial number if it's not already configured.
        /// </summary>
        /// <param name="dialogVM">The dialog view model.</param>
        /// <param name="dialog">The dialog UI instance.</param>
        /// <remarks>
        /// This method runs asynchronously to prevent blocking the main thread.
        /// If the serial number is already set, it simply updates the status reporter.
        /// </remarks>
        public void ShowCERESSerialDialogIfNeeded(StringInputDialogVM dialogVM, StringInputDialog dialog)
        {
            // Null and empty both count as a missing serial.
            if (string.IsNullOrEmpty(this.settings.SystemSettings.CERESSerialNumber))
            {
                // Run the dialog asynchronously to avoid blocking the main UI thread
                Task.Run(() =>
                {
                    // The method returns before the dialog is answered, so callers cannot rely on
                    // the serial being set afterwards. Exceptions stay inside this task and are
                    // only logged.
                    try
                    {
                        // The serial is kept only on confirmation. A cancelled dialog leaves it
                        // empty, so the next call asks again. The status reporter is updated
                        // before the settings value.
                        if (Controls.Dialogs.ModalDialogManager.GetInstance().ShowDialog("Add CERES serial", dialog, dialogVM))
                        {
                            this.environmentModel.SystemInfoReporter.UpdateLimmatSerialNumberStatus(dialogVM.FinalCERESSerialNumber);
                            this.settings.SystemSettings.CERESSerialNumber = dialogVM.FinalCERESSerialNumber;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.Error("Error while showing dialog for CERES serial number", ex);
                    }
                });
            }
            else
            {
                // If the serial number is already set, just update the status reporter
                this.environmentModel.SystemInfoReporter.UpdateLimmatSerialNumberStatus(this.settings.SystemSettings.CERESSerialNumber);
            }
        }

        /// <summary>
        /// Loads printer operators from the database service.
        /// </summary>
        /// <param name="databaseCaller">The database API caller instance.</param>
        /// <returns>A tuple containing the loaded list and the first operator.</returns>
        public (System.Collections.Generic.List<PrinterOperator> operators, Classes.PrinterOperator first) LoadPrinterOperators(ProductionDatabaseAPICaller databaseCaller)
        {
            // Initialize with default operator
            var defaultOperators = new System.Collections.Generic.List<PrinterOperator>
            {
                new PrinterOperator("???", "???")
            };
            // The returned list is never empty: it holds either this placeholder or a non-empty
            // API result, so first always comes from a list with at least one entry.
            var first = defaultOperators.FirstOrDefault(); // Default operator

            // This blocks the caller until the call completes. Starting the call on the thread
            // pool keeps its continuations off the caller's synchronization context, so waiting
            // here from the UI thread does not deadlock on them.
            try
            {
                // Use Task.Run to ensure the async call happens on a background thread,
                // but then wait for it to complete before proceeding.
                var apiOperators = Task.Run(() => databaseCaller.GetPrinterOperatorsAsync()).GetAwaiter().GetResult();

                // Check if API returned valid data
                if (apiOperators != null && apiOperators.Count > 0)
                {
                    // Clear defaults and populate with API data
                    defaultOperators.Clear();
                    // Clear runs only after a non-empty result has arrived, so a thrown call or a
                    // null or empty answer keeps the placeholder.
                    foreach (var op in apiOperators)
                    {
                        defaultOperators.Add(op);
                    }
                    // Update the 'first' reference to the first operator *as retrieved from the API*
                    first = defaultOperators.FirstOrDefault();
                }
                // A null result is logged as 0.
                logger.Info($"Retrieved {apiOperators?.Count ?? 0} operators synchronously.");
            }
            catch (Exception ex) // Catch potential exceptions during the synchronous operation
            {
                logger.Error("Failed to retrieve printer operators synchronously.", ex);
                // Fallback: defaultOperators and first are already set to the default operator "???"
            }

            return (defaultOperators, first);
        }

        /// <summary>
        /// Loads printing chamber IDs from the database service.
        /// </summary>
        /// <param name="databaseCaller">The database API caller instance.</param>
        /// <returns>A tuple containing the loaded list and the first chamber.</returns>
        public (System.Collections.Generic.List<PrintingChamber> chambers, Classes.PrintingChamber first) LoadPrintingChamberIDs(ProductionDatabaseAPICaller databaseCaller)
        {
            // Initialize with default chamber
            var defaultChambers = new System.Collections.Generic.List<PrintingChamber>
            {
                new PrintingChamber(0, DefaultChamberIDDescription)
            };
            // The same rules apply as for operators: the list always holds at least one chamber,
            // which is the placeholder with ID 0 when the database gives nothing usable.
            var first = defaultChambers.FirstOrDefault(); // Default chamber

            try
            {
                // Use Task.Run to ensure the async call happens on a background thread,
                // but then wait for it to complete before proceeding.
                var chambers = Task.Run(() => databaseCaller.GetPrintingChamberIDsAsync()).GetAwaiter().GetResult();

                // Check if API returned valid data
                if (chambers != null && chambers.Count > 0)
                {
                	// Clear defaults and populate with API data
                    defaultChambers.Clear();
                    foreach (var chamber in chambers)
                    {
                        defaultChambers.Add(chamber);
                    }
                    // Update the 'first' reference to the first chamber *as retrieved from the API*
                    first = defaultChambers.FirstOrDefault();
                }
                logger.Info($"Retrieved {chambers?.Count ?? 0} chambers synchronously.");
            }
            catch (Exception ex) // Catch potential exceptions during the synchronous operation
            {
                logger.Error("Failed to retrieve printing chambers synchronously.", ex);
                // Fallback: defaultChambers and first are already set to the default chamber "00";
            }

			return (defaultChambers, first);
        }
    }
}
