using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvanex.Classes;
using Telvanex.Controls.Dialogs;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using log4net;

namespace Telvanex.Services
{
    /// <summary>
    /// Service for handling dialog interactions in the Environment class
    /// </summary>
    public class EnvironmentDialogService
    {
        /// <summary>
        /// Chamber description used for the single placeholder chamber that stands in when the
        /// database returns nothing or fails.
        /// </summary>
        private const string DefaultChamberIDDescription = "00";

        private readonly ILog logger;
        private readonly SettingsHandler settings;
        private readonly EnvironmentModel environmentModel;

        /// <summary>
        /// Initializes a new instance of the EnvironmentDialogService class
        /// </summary>
        /// <param name="settingsHandler">The settings handler</param>
        /// <param name="envModel">The environment model</param>
        public EnvironmentDialogService(SettingsHandler settingsHandler, EnvironmentModel envModel)
        {
            this.settings = settingsHandler ?? throw new ArgumentNullException(nameof(settingsHandler));
            this.environmentModel = envModel ?? throw new ArgumentNullException(nameof(envModel));
            this.logger = LogFactory.GetLogger(typeof(EnvironmentDialogService));
        }

        /// <summary>
        /// Shows a dialog to input the CERES serial number if it's not already set
        /// </summary>
        /// <param name="dialogVM">The dialog view model</param>
        /// <param name="dialog">The dialog control</param>
        public void ShowCERESSerialDialogIfNeeded(StringInputDialogVM dialogVM,
            StringInputDialog dialog)
        {
            // Null and empty both count as unset, so an empty stored serial also triggers the
            // prompt.
            if (string.IsNullOrEmpty(settings.SystemSettings.CERESSerialNumber))
            {
                // The dialog runs on a pool thread so this method returns at once; the serial is
                // only stored after the user confirms, some time after the call.
                Task.Run(delegate
                {
                    try
                    {
                        // A false result (cancelled dialog) leaves both the reporter and the
                        // stored serial untouched, so the prompt appears again on the next call.
                        if (ModalDialogManager.GetInstance().ShowDialog("Add CERES serial", dialog, dialogVM))
                        {
                            // The status reporter is updated before the setting is written; if the
                            // reporter throws, the serial is not stored and the error is only
                            // logged.
                            environmentModel.SystemInfoReporter.UpdateLimmatSerialNumberStatus(dialogVM.FinalCERESSerialNumber);
                            settings.SystemSettings.CERESSerialNumber = dialogVM.FinalCERESSerialNumber;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error while showing dialog for CERES serial number", ex);
                    }
                });
            }
            else
            {
                // An already stored serial is still pushed to the reporter so its status reflects
                // it on every start.
                environmentModel.SystemInfoReporter.UpdateLimmatSerialNumberStatus(settings.SystemSettings.CERESSerialNumber);
            }
        }

        /// <summary>
        /// Loads printer operators from the database
        /// </summary>
        /// <param name="databaseCaller">The database API caller</param>
        /// <returns>A tuple containing the list of operators and the selected default operator</returns>
        public (List<PrinterOperator>, PrinterOperator) LoadPrinterOperators(
            ProductionDatabaseAPICaller databaseCaller)
        {
            // Placeholder entry so callers always get a non-empty list and a non-null selection,
            // even when the database is unreachable.
            var printOperators = new List<PrinterOperator>
            {
                new PrinterOperator("???", "???")
            };

            PrinterOperator selectedPrintOperator = printOperators.FirstOrDefault();

            try
            {
                // Blocks the caller until the query finishes; running it through Task.Run keeps
                // the awaited continuation off the caller's synchronization context, so a
                // UI-thread caller does not deadlock on itself.
                List<PrinterOperator> operators = Task.Run(() => databaseCaller.GetPrinterOperatorsAsync()).GetAwaiter().GetResult();
                // A null or empty result keeps the placeholder rather than returning an empty
                // list.
                if (operators != null && operators.Count > 0)
                {
                    printOperators.Clear();
                    foreach (var oper in operators)
                    {
                        printOperators.Add(oper);
                    }
                    // The first operator returned by the database becomes the default selection.
                    selectedPrintOperator = printOperators.FirstOrDefault();
                }
                // Logs 0 when the result is null.
                logger.Info($"Retrieved {operators?.Count ?? 0} operators synchronously.");
            }
            catch (Exception ex)
            {
                // On failure the placeholder list and selection are returned unchanged.
                logger.Error("Failed to retrieve printer operators synchronously.", ex);
            }

            return (printOperators, selectedPrintOperator);
        }

        /// <summary>
        /// Loads printing chamber IDs from the database
        /// </summary>
        /// <param name="databaseCaller">The database API caller</param>
        /// <returns>A tuple containing the list of printing chambers and the selected default chamber</returns>
        public (List<PrintingChamber>, PrintingChamber) LoadPrintingChamberIDs(
            ProductionDatabaseAPICaller databaseCaller)
        {
            // Placeholder chamber with ID 0, so the returned list is never empty and the selection
            // is never null.
            var chambers = new List<PrintingChamber>
            {
                new PrintingChamber(0, EnvironmentDialogService.DefaultChamberIDDescription)
            };

            PrintingChamber selectedChamber = chambers.FirstOrDefault();

            try
            {
                // Same blocking pattern as the operator load: Task.Run avoids a deadlock when
                // called from the UI thread.
                List<PrintingChamber> printChambers = Task.Run(() => databaseCaller.GetPrintingChamberIDsAsync()).GetAwaiter().GetResult();
                if (printChambers != null && printChambers.Count > 0)
                {
                    chambers.Clear();
                    foreach (var printer in printChambers)
                    {
                        chambers.Add(printer);
                    }
                    // The first chamber from the database becomes the default; an empty or null
                    // result keeps the placeholder.
                    selectedChamber = chambers.FirstOrDefault();
                }
                logger.Info($"Retrieved {printChambers?.Count ?? 0} chambers synchronously.");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to retrieve printing chambers synchronously.", ex);
            }

            return (chambers, selectedChamber);
        }
    }
}
