/*
 * Tests the production database caller against a local ProductionDatabaseServer and tests the XML
 * round trip of cantilever settings. Each test creates its own server, which gets a private copy
 * of the ProductionDatabaseData folder and a free loopback port. The tests read the copied JSON
 * files to get the expected operators, chambers and version. Queued reports are checked through
 * the server's events endpoint after Shutdown, or through the export file when writing to file is
 * on. Roundtrip writes one section of the settings and reads it into a fresh object, so any field
 * left out of that section comes back at its default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using Telvanex.Settings;
using Telvanex.Shared;

namespace Telvanex.Tests
{
    public class StartAndSettingsTests
    {
        /// <summary>The stand-in production database on a free port of 127.0.0.1, with a copy of its data folder.</summary>
        private sealed class ProductionDatabase : IDisposable
        {
            /// <summary>
            /// Server that serves the files copied into Data.
            /// </summary>
            private readonly ProductionDatabaseServer.Server server;
            /// <summary>
            /// A GUID in the folder name gives every instance its own folder, so one test's files
            /// never mix with another's.
            /// </summary>
            public readonly string Data = Path.Combine(Path.GetTempPath(), "PdbData_" + Guid.NewGuid().ToString("N"));

            public ProductionDatabase()
            {
                Directory.CreateDirectory(Data);
                // Copies only the top-level files of the test-output data folder; subfolders are
                // not copied.
                foreach (var file in Directory.GetFiles(Path.Combine(TestContext.CurrentContext.TestDirectory, "ProductionDatabaseData")))
                {
                    File.Copy(file, Path.Combine(Data, Path.GetFileName(file)));
                }
                // Binding to port 0 makes the OS assign a free port. The listener is stopped
                // before server.Start, so the server can bind that same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                server = new ProductionDatabaseServer.Server(((IPEndPoint)probe.LocalEndpoint).Port, Data);
                probe.Stop();
                server.Start();
            }

            public string Url => server.Url;

            /// <summary>
            /// Every read sends a new GET to api/events and parses the reply again, so each use
            /// shows the events the server holds at that moment.
            /// </summary>
            public JArray Posted => JArray.Parse(new HttpClient().GetStringAsync(Url + "api/events").Result);

            public void Dispose()
            {
                server.Dispose();
                Directory.Delete(Data, true);
            }
        }

        /// <summary>
        /// Production database (the stand-in): operators, chambers and version come from its data files,
        /// and a queued report is posted before Shutdown returns and served back.
        /// </summary>
        [Test]
        public void ProductionDatabaseListsOperatorsAndChambersAndPostsQueuedReports()
        {
            using var server = new ProductionDatabase();
            // The second argument is false here, unlike the development-mode caller in the next
            // test, which passes true.
            var caller = new ProductionDatabaseAPICaller(new SystemSettings { PDBServerURL = server.Url }, false);

            var operators = caller.GetPrinterOperatorsAsync().Result;
            var stored = JArray.Parse(File.ReadAllText(Path.Combine(server.Data, "operators.json")));
            // Short names are compared in order against the shortName fields of operators.json.
            Assert.That(operators.ConvertAll(o => o.ShortName), Is.EqualTo(stored.Select(o => (string)o["shortName"])));
            var chambers = caller.GetPrintingChamberIDsAsync().Result;
            // Only the second chamber is checked, so chambers.json must list at least two entries.
            Assert.That(chambers[1].Id, Is.EqualTo((int)JArray.Parse(File.ReadAllText(Path.Combine(server.Data, "chambers.json")))[1]["id"]));
            Assert.That(caller.GetVersionAsync().Result, Is.EqualTo((string)JObject.Parse(File.ReadAllText(Path.Combine(server.Data, "version.json")))["version"]));

            caller.EnqueueCall(() => caller.ReportRailLubricationStart("OP1", "CAPA 1.0", "C-12"));
            // Posted is read right after Shutdown without any wait, so these assertions depend on
            // Shutdown sending the queued call before it returns.
            caller.Shutdown();
            Assert.That(server.Posted, Has.Count.EqualTo(1));
            Assert.That((string)server.Posted[0]["event"], Is.EqualTo("RailLubricationStart"));
            Assert.That((string)server.Posted[0]["ceresSerialNumber"], Is.EqualTo("C-12"));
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
            // WritingToPDBFlag sends reports to ProductionDatabaseReports.json in
            // BaseExportDirectory instead of posting them to the server.
            var settings = new SystemSettings { PDBServerURL = server.Url, WritingToPDBFlag = true, BaseExportDirectory = dir };

            var offline = new ProductionDatabaseAPICaller(settings, false);
            // This queued call throws first, and the report queued after it must still run for the
            // file check to pass.
            offline.EnqueueCall(() => throw new InvalidOperationException("lost"));
            offline.EnqueueCall(() => offline.ReportTopCameraOffsetMeasurementExecution("AT", "CAPA 1.0", "C-3"));
            offline.Shutdown();
            Assert.That(File.ReadAllText(Path.Combine(dir, "ProductionDatabaseReports.json")), Does.Contain("TopCameraOffsetMeasurement"));

            // The same settings object is changed and reused. With file writing off and
            // development mode on, the dev caller neither posts nor writes.
            settings.WritingToPDBFlag = false;
            var dev = new ProductionDatabaseAPICaller(settings, true);
            dev.EnqueueCall(() => dev.ReportRailLubricationStart("AT", "CAPA 1.0", "C-3"));
            dev.Shutdown();
            // The empty list also shows that the earlier file-writing caller posted nothing to the
            // server.
            Assert.That(server.Posted, Is.Empty);
        }

        /// <summary>
        /// Writes one section of the settings as an XML fragment without a declaration, loads it
        /// into a document, and reads it into a new CantileverSettings through an XmlNodeReader.
        /// Fields the section does not contain keep the new object's defaults.
        /// </summary>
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
            // Reading the global section counts the geometry as stored, so it is no longer marked
            // as defaulted.
            Assert.That(global.IsUsingDefaultConsumableGeometry, Is.False);
            Assert.That(global.VoxelPaddingDiameterInMicrometer, Is.EqualTo(2.5));
            // The tip ID is not written to the global section, so the loaded object keeps its
            // default ID.
            Assert.That(global.IontipID, Is.Not.EqualTo("T-42"));

            var user = Roundtrip(s, DriverSettingsType.User);
            Assert.That(user.IontipID, Is.EqualTo("T-42"));
            // The user section holds no geometry, so the geometry counts as defaulted, and its
            // description names the adapter version.
            Assert.That(user.IsUsingDefaultConsumableGeometry, Is.True);
            Assert.That(user.DescribeDefaultedConsumableGeometry(), Does.Contain("adapter version"));
        }

        /// <summary>Empty tip fields are written as empty elements and read back empty, the fields after them kept.</summary>
        [Test]
        public void CantileverSettingsReadBackEmptyTipFields()
        {
            // A non-empty date sits between two empty fields, which checks that reading an empty
            // element does not swallow the element after it.
            var user = Roundtrip(new CantileverSettings { IontipID = "", IoninkPreparationDate = "2020-01-01", LanlefenSerialNumber = "" }, DriverSettingsType.User);
            Assert.That((user.IontipID, user.IoninkPreparationDate, user.LanlefenSerialNumber), Is.EqualTo(("", "2020-01-01", "")));
        }
    }
}
