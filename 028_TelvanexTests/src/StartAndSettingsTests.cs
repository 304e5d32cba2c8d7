using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using NUnit.Framework;
using Telvanex.Settings;
using Telvanex.Shared;

namespace Telvanex.Tests
{
    public class StartAndSettingsTests
    {
        /// <summary>The production database's REST API on 127.0.0.1; records the reports posted to it.</summary>
        private sealed class ProductionDatabase : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly List<string> Posted = new List<string>();
            public readonly string Url;

            public ProductionDatabase()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    string reply = (c.Request.HttpMethod + " " + c.Request.Url!.AbsolutePath) switch
                    {
                        "GET /api/version" => "{\"version\":\"2.4\"}",
                        "GET /api/operators" => "[{\"name\":\"Ada Lovelace\",\"shortName\":\"AL\"},{\"name\":\"Alan Turing\",\"shortName\":\"AT\"}]",
                        "GET /api/chambers" => "[{\"id\":7,\"name\":\"07\"}]",
                        "POST /api/events" => "{}",
                        _ => null,
                    };
                    if (c.Request.HttpMethod == "POST")
                    {
                        lock (Posted) Posted.Add(body);
                    }
                    c.Response.StatusCode = reply == null ? 404 : 200;
                    c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply ?? ""));
                    c.Response.Close();
                }
            }

            public void Dispose() => listener.Close();
        }

        /// <summary>
        /// Production database: operators, chambers and version are read from the server, and a
        /// queued report is posted before Shutdown returns.
        /// </summary>
        [Test]
        public void ProductionDatabaseListsOperatorsAndChambersAndPostsQueuedReports()
        {
            using var server = new ProductionDatabase();
            var caller = new ProductionDatabaseAPICaller(new SystemSettings { PDBServerURL = server.Url }, false);

            var operators = caller.GetPrinterOperatorsAsync().Result;
            Assert.That(operators.ConvertAll(o => o.ShortName), Is.EqualTo(new[] { "AL", "AT" }));
            var chambers = caller.GetPrintingChamberIDsAsync().Result;
            Assert.That(chambers[0].Id, Is.EqualTo(7));
            Assert.That(caller.GetVersionAsync().Result, Is.EqualTo("2.4"));

            caller.EnqueueCall(() => caller.ReportRailLubricationStart("AL", "CAPA 1.0", "C-12"));
            caller.Shutdown();
            Assert.That(server.Posted, Has.Count.EqualTo(1));
            Assert.That(server.Posted[0], Does.Contain("RailLubricationStart").And.Contain("C-12"));
        }

        /// <summary>
        /// With WritingToPDBFlag the report goes to a file in the export folder; in development
        /// mode nothing is sent or written; a failing call does not stop the queue.
        /// </summary>
        [Test]
        public void ProductionDatabaseReportsGoToFileOrNowhere()
        {
            using var server = new ProductionDatabase();
            string dir = Path.Combine(Path.GetTempPath(), "PdbTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var settings = new SystemSettings { PDBServerURL = server.Url, WritingToPDBFlag = true, BaseExportDirectory = dir };

            var offline = new ProductionDatabaseAPICaller(settings, false);
            offline.EnqueueCall(() => throw new InvalidOperationException("lost"));
            offline.EnqueueCall(() => offline.ReportTopCameraOffsetMeasurementExecution("AT", "CAPA 1.0", "C-3"));
            offline.Shutdown();
            Assert.That(File.ReadAllText(Path.Combine(dir, "ProductionDatabaseReports.json")), Does.Contain("TopCameraOffsetMeasurement"));

            settings.WritingToPDBFlag = false;
            var dev = new ProductionDatabaseAPICaller(settings, true);
            dev.EnqueueCall(() => dev.ReportRailLubricationStart("AT", "CAPA 1.0", "C-3"));
            dev.Shutdown();
            Assert.That(server.Posted, Is.Empty);
        }

        private static CantileverSettings Roundtrip(CantileverSettings s, DriverSettingsType type)
        {
            var sb = new StringBuilder();
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                s.WriteXml(w, type);
            }
            var doc = new XmlDocument();
            doc.LoadXml(sb.ToString());
            // As SettingsHandler.LoadCantileverSettings reads a section.
            var reader = new XmlNodeReader(doc.DocumentElement);
            reader.EnforceRead();
            var loaded = new CantileverSettings();
            loaded.ReadXml(reader);
            return loaded;
        }

        /// <summary>
        /// Cantilever settings: the adapter geometry goes to the global file and the tip data to
        /// the user file; only a stored geometry counts as read.
        /// </summary>
        [Test]
        public void CantileverSettingsSplitGeometryAndTipDataBetweenTheFiles()
        {
            var s = new CantileverSettings { IontipID = "T-42", VoxelPaddingDiameterInMicrometer = 2.5 };

            var global = Roundtrip(s, DriverSettingsType.Global);
            Assert.That(global.IsUsingDefaultConsumableGeometry, Is.False);
            Assert.That(global.VoxelPaddingDiameterInMicrometer, Is.EqualTo(2.5));
            Assert.That(global.IontipID, Is.Not.EqualTo("T-42"));

            var user = Roundtrip(s, DriverSettingsType.User);
            Assert.That(user.IontipID, Is.EqualTo("T-42"));
            Assert.That(user.IsUsingDefaultConsumableGeometry, Is.True);
            Assert.That(user.DescribeDefaultedConsumableGeometry(), Does.Contain("adapter version"));
        }
    }
}
