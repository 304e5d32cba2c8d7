using System;
using System.Threading.Tasks;
using Telvanex.Classes;
using Telvanex.Shared.Logging;
using log4net;
using Telvanex.Shared.Units;

namespace Telvanex.Services
{
    /// <summary>
    /// Handles production database operations and version checking.
    /// </summary>
    public class ProductionDatabaseService
    {
        private readonly ILog logger;
        private readonly ProductionDatabaseAPICaller databaseCaller;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductionDatabaseService"/> class.
        /// </summary>
        /// <param name="dbCaller">Database API caller instance.</param>
        public ProductionDatabaseService(ProductionDatabaseAPICaller dbCaller)
        {
            this.databaseCaller = dbCaller ?? throw new ArgumentNullException(nameof(dbCaller));
            this.logger = LogFactory.GetLogger(typeof(ProductionDatabaseService));
        }

        /// <summary>
        /// Checks the production database version.
        /// </summary>
        public void CheckDatabaseVersion()
        {
            // This is fire and forget: the caller is neither blocked nor given a result, and the
            // version only goes to the log.
            Task.Run(async () =>
            {
                try
                {
                    var version = await this.databaseCaller.GetVersionAsync();
                    // A null version is logged at Info level, not as an error. Exceptions from the
                    // call are logged as errors and not rethrown.
                    if (version == null)
                    {
                        this.logger.Info("Failed to query production database version from the API.");
                        return;
                    }
                    this.logger.Info("Production database version: " + version);
                }
                catch (Exception e)
                {
                    this.logger.Error("Error while querying production database version", e);
                }
            });
        }
    }
}
