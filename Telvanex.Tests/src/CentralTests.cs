/*
 * Exercises two core pieces of the main program: AfmCmd, whose execute delegate runs while Execute
 * has already returned, and MultiMicroscopeSettings, which writes lens settings as XML. The first
 * test drives one command through running, stopping, idle and failing, holding its worker on an
 * event until the cancel has been seen. The second merges a freshly calibrated lens into earlier
 * stored XML and checks that a stored lens with no attached settings is written back as it was.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using NUnit.Framework;
using Telvanex.Devices;
using Telvanex.Drivers;
using Telvanex.Shared;
using Telvanex.Tools;

namespace Telvanex.Tests
{
    /// <summary>
    /// Central pieces of the main program: stage commands and the stored lens settings.
    /// </summary>
    [TestFixture]
    public class CentralTests
    {
        [Test]
        public void StageCommandRunsCancelsAndKeepsItsError()
        {
            // done is set by the result callback; release keeps the execute delegate blocked so
            // the command is still Running when the second Execute arrives.
            var done = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            string cancelled = null;
            // The execute delegate throws for the parameter "fail"; the cancel delegate records
            // its parameter, which shows where a second Execute is routed.
            var cmd = new AfmCmd(null, p => { release.Wait(5000); if ((string)p == "fail") throw new InvalidOperationException("no stage"); return null; }, p => cancelled = (string)p);
            cmd.SetResultCallback(_ => done.Set());

            cmd.Execute("go");
            Assert.That(cmd.State, Is.EqualTo(AfmCmdStates.Running));
            // A second Execute during a run goes to the cancel delegate with "stop" instead of
            // starting another run, and the state becomes Stopping.
            cmd.Execute("stop");
            Assert.That((cancelled, cmd.State), Is.EqualTo(("stop", AfmCmdStates.Stopping)));
            release.Set();
            Assert.That(done.Wait(5000), Is.True);
            // Idle is reached on the worker, so the test polls for it rather than reading it once.
            Assert.That(SpinWait.SpinUntil(() => cmd.State == AfmCmdStates.Idle, 5000), Is.True);

            // Reset so the check below can tell whether a failed run calls the result callback.
            done.Reset();
            // release is still set from the first run, so this run throws at once; the exception
            // lands in Error and the callback stays uncalled.
            cmd.Execute("fail");
            Assert.That(SpinWait.SpinUntil(() => cmd.Error != null, 5000), Is.True);
            Assert.That(done.IsSet, Is.False);
            cmd.SetState(AfmCmdStates.Disabled);
            Assert.That(cmd.CanExecute(null), Is.False);
        }

        [Test]
        public void LensSettingsKeepTheStoredLensesThatAreNotAttached()
        {
            var stored = new XmlDocument();
            // Stored XML has lenses for drivers A and B; only A is added below, so B plays a lens
            // that is not attached.
            stored.LoadXml("<microscope><LensAsMicroscopeSettingsV1 DriverId=\"A\"><MagnifyingLens Magnification=\"1\" /></LensAsMicroscopeSettingsV1>"
                + "<LensAsMicroscopeSettingsV1 DriverId=\"B\"><MagnifyingLens Magnification=\"7\" /></LensAsMicroscopeSettingsV1></microscope>");
            var settings = new MultiMicroscopeSettings();
            var lensA = new LensAsMicroscopeSettingsV1("A");
            settings.AddSettings(new[] { lensA });
            settings.SetActive(lensA);
            // 2.5 goes to A's single allowed lens and must appear as A's ActualMagnification in
            // the output.
            settings.SetActualLensMagnification(lensA.TargetLens.AllowedValues.Single(), 2.5);

            var sb = new StringBuilder();
            // Fragment conformance lets the writer emit sibling elements without a root; they are
            // wrapped in a root before parsing.
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                settings.WriteMicroscopeXml(w, DriverSettingsType.Global, stored.DocumentElement);
            var written = new XmlDocument();
            written.LoadXml("<microscope>" + sb + "</microscope>");

            var lenses = written.DocumentElement.ChildNodes.Cast<XmlElement>().ToList();
            // Attached lens A is written first, then stored lens B copied over.
            Assert.That(lenses.Select(l => l.GetAttribute("DriverId")), Is.EqualTo(new[] { "A", "B" }));
            Assert.That(((XmlElement)lenses[0].FirstChild).GetAttribute("ActualMagnification"), Is.EqualTo("2.5"));
            Assert.That(((XmlElement)lenses[1].FirstChild).GetAttribute("Magnification"), Is.EqualTo("7"));
        }
    }
}
