using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using Telvanex.Classes;
using Telvanex.Settings;
using Telvanex.Shared.Logging;

namespace Telvanex
{
    /// <summary>
    /// Client of the production database's REST API (SystemSettings.PDBServerURL): reads the
    /// version, the printer operators and the printing chambers, and reports executed procedures.
    /// Reports run one after another on a background queue. With WritingToPDBFlag set they are
    /// appended to ProductionDatabaseReports.json in the export folder instead of being sent; in
    /// development mode they are only logged.
    /// </summary>
    public class ProductionDatabaseAPICaller
    {
        private static readonly ILog logger = LogFactory.GetLogger(typeof(ProductionDatabaseAPICaller));
        private readonly SystemSettings settings;
        private readonly bool isDevMode;
        private readonly HttpClient client;
        private readonly BlockingCollection<Func<Task>> queue = new BlockingCollection<Func<Task>>();
        private readonly Task worker;

        public ProductionDatabaseAPICaller(SystemSettings settings, bool isDevMode)
        {
            this.settings = settings;
            this.isDevMode = isDevMode;
            var url = settings.PDBServerURL.EndsWith("/") ? settings.PDBServerURL : settings.PDBServerURL + "/";
            client = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(10) };
            worker = Task.Run(RunQueue);
        }

        public async Task<string> GetVersionAsync()
        {
            return (string)(await GetAsync("api/version"))["version"];
        }

        public async Task<List<PrinterOperator>> GetPrinterOperatorsAsync()
        {
            var list = (JArray)await GetAsync("api/operators");
            return list.Select(o => new PrinterOperator((string)o["name"], (string)o["shortName"])).ToList();
        }

        public async Task<List<PrintingChamber>> GetPrintingChamberIDsAsync()
        {
            var list = (JArray)await GetAsync("api/chambers");
            return list.Select(c => new PrintingChamber((int)c["id"], (string)c["name"])).ToList();
        }

        /// <summary>
        /// The file the server holds at path (relative to its address), e.g. a probe's image.
        /// </summary>
        public Task<byte[]> GetFileAsync(string path)
        {
            return client.GetByteArrayAsync(path);
        }

        public Task ReportRailLubricationStart(string operatorShortName, string capaVersion, string ceresSerialNumber)
        {
            return ReportAsync("RailLubricationStart", operatorShortName, capaVersion, ceresSerialNumber);
        }

        public Task ReportTopCameraOffsetMeasurementExecution(string operatorShortName, string capaVersion, string ceresSerialNumber)
        {
            return ReportAsync("TopCameraOffsetMeasurement", operatorShortName, capaVersion, ceresSerialNumber);
        }

        /// <summary>
        /// Queues a call; a failing call is logged and the queue goes on.
        /// </summary>
        public void EnqueueCall(Func<Task> call)
        {
            if (!queue.IsAddingCompleted)
            {
                queue.Add(call);
            }
        }

        /// <summary>
        /// Takes no more calls and waits up to 5 s for the queued ones.
        /// </summary>
        public void Shutdown()
        {
            queue.CompleteAdding();
            worker.Wait(TimeSpan.FromSeconds(5));
        }

        private async Task RunQueue()
        {
            foreach (var call in queue.GetConsumingEnumerable())
            {
                try
                {
                    await call();
                }
                catch (Exception e)
                {
                    logger.Error("Production database call failed", e);
                }
            }
        }

        private async Task<JToken> GetAsync(string path)
        {
            using (var response = await client.GetAsync(path))
            {
                response.EnsureSuccessStatusCode();
                return JToken.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        private async Task ReportAsync(string eventName, string operatorShortName, string capaVersion, string ceresSerialNumber)
        {
            var report = new JObject
            {
                ["event"] = eventName,
                ["operator"] = operatorShortName,
                ["capaVersion"] = capaVersion,
                ["ceresSerialNumber"] = ceresSerialNumber,
                ["time"] = DateTime.UtcNow.ToString("o"),
            };
            if (isDevMode)
            {
                logger.Info("Development mode, not reported: " + report.ToString(Newtonsoft.Json.Formatting.None));
            }
            else if (settings.WritingToPDBFlag)
            {
                File.AppendAllText(Path.Combine(settings.BaseExportDirectory, "ProductionDatabaseReports.json"), report.ToString(Newtonsoft.Json.Formatting.None) + System.Environment.NewLine);
            }
            else
            {
                using (var content = new StringContent(report.ToString(), Encoding.UTF8, "application/json"))
                using (var response = await client.PostAsync("api/events", content))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
        }
    }
}
