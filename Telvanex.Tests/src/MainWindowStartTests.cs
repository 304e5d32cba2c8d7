/*
 * Round-trip tests for settings persistence. One test writes a SystemSettings block as an XML
 * fragment and reads it back through an XmlNodeReader. The other has one SettingsHandler persist a
 * camera block to the global settings file and a second, fresh handler load it. That second test
 * works on the real global settings file, so it captures the file's text first and restores or
 * deletes it in its finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using NUnit.Framework;
using Telvanex.Settings;
using Telvanex.Shared;

namespace Telvanex.Tests
{
    public class MainWindowStartTests
    {
        /// <summary>
        /// The global system block with an empty serial (written as &lt;CERES /&gt;) reads back
        /// whole, as SettingsHandler.LoadSystemSettings reads it.
        /// </summary>
        [Test]
        public void GlobalSystemSettingsWithEmptySerialReadBack()
        {
            var written = new SystemSettings { CERESSerialNumber = "", PDBServerURL = "http://127.0.0.1:5000/", WritingToPDBFlag = true };
            var sb = new StringBuilder();
            // ConformanceLevel.Fragment lets the writer emit the block without a document root;
            // the <system> wrapper added below gives XmlDocument the single root element it needs
            // to parse.
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                written.WriteXml(w, DriverSettingsType.Global);
            }
            var doc = new XmlDocument();
            doc.LoadXml("<system>" + sb + "</system>");

            // The reader is positioned on the block's own element, the wrapper's first child, not
            // on the wrapper itself.
            var reader = new XmlNodeReader(doc.DocumentElement!.FirstChild!);
            reader.EnforceRead();
            // Starting from a non-empty serial proves the empty value overwrites it on read
            // instead of being skipped.
            var read = new SystemSettings { CERESSerialNumber = "C-1" };
            read.ReadXml(reader);

            Assert.That(read.CERESSerialNumber, Is.Empty);
            Assert.That(read.PDBServerURL, Is.EqualTo("http://127.0.0.1:5000/"));
            Assert.That(read.WritingToPDBFlag, Is.True);
        }

        /// <summary>
        /// SettingsHandler writes a block into the global settings file and a new handler loads it
        /// from there at the next start.
        /// </summary>
        [Test]
        public void SettingsHandlerPersistsABlockAndLoadsItAgain()
        {
            var first = new SettingsHandler();
            first.LoadOrInitFiles();
            string path = first.GetGlobalSettingsPath();
            // Captured before any write: null means the file did not exist, so cleanup deletes it
            // rather than writing old text back.
            string? before = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                first.InstrumentSettings.VideoPipelineSettings = new PipelineSettings();
                first.InstrumentSettings.VideoPipelineSettings.Cameras.Add(new CameraInfo("cam-7") { Magnification = 2.5 });
                first.PersistSettings(DriverSettingsType.Global);

                // A second handler shares no in-memory state with the first, so the camera can
                // only have come from the file.
                var next = new SettingsHandler();
                next.LoadOrInitFiles();
                string? error = null;
                // The callback keeps any error message the load reports; the assertion below
                // expects none.
                next.LoadPipelineSettings(e => error = e);

                Assert.That(error, Is.Null);
                var cameras = next.InstrumentSettings.VideoPipelineSettings.Cameras;
                Assert.That(cameras, Has.Count.EqualTo(1));
                Assert.That(cameras[0].Id, Is.EqualTo("cam-7"));
                Assert.That(cameras[0].Magnification, Is.EqualTo(2.5));
            }
            finally
            {
                if (before == null)
                    File.Delete(path);
                else
                    File.WriteAllText(path, before);
            }
        }
    }
}
