using System;
using System.Threading.Tasks;
using Telvanex.Classes;
using Telvanex.Shared.Logging;
using log4net;

namespace Telvanex.Services
{
    /// <summary>
    /// Service for handling production database API interactions
    /// </summary>
    public class ProductionDatabaseService
    {
        private readonly ILog logger;
        private readonly ProductionDatabaseAPICaller databaseCaller;

        /// <summary>
        /// Initializes a new instance of the ProductionDatabaseService class
        /// </summary>
        /// <param name="dbCaller">The database API caller</param>
        public ProductionDatabaseService(ProductionDatabaseAPICaller dbCaller)
        {
            this.databaseCaller = dbCaller ?? throw new ArgumentNullException(nameof(dbCaller));
            this.logger = LogFactory.GetLogger(typeof(ProductionDatabaseService));
        }

        /// <summary>
        /// Checks the production database version directly from the API.
        /// </summary>
        public void CheckDatabaseVersion()
        {
            // Fire-and-forget: the method returns immediately and the version only shows up in the
            // log.
            Task.Run(async () =>
            {
                try
                {
                    string versionString = await databaseCaller.GetVersionAsync();
                    // A null version is logged at Info level rather than Error, unlike an
                    // exception from the call.
                    if (versionString == null)
                    {
                        logger.Info("Failed to query production database version from the API.");
                        return;
                    }

                    logger.Info("Production database version: " + versionString);
                }
                catch (Exception e)
                {
                    // Exceptions are caught inside the task, so a failed query never surfaces to
                    // the caller as an unobserved task exception.
                    logger.Error("Error while querying production database version", e);
                }
            });
        }
    }
}
