using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DeviceServer;
using Lanlefen;
using NUnit.Framework;
using Telvanex.Drivers;
using Telvanex.Drivers.ZalneVik;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    /// <summary>
    /// The serial drivers (tunable lens, DS457) against the device stand-in on a pseudo-terminal, and the
    /// ZalneVik pressure controller through the USB stand-in board.
    /// </summary>
    [TestFixture]
    [NonParallelizable]
    public class DeviceTests
    {
        /// <summary>Plugs in a fresh board again, as a program finds it.</summary>
        [TearDown]
        public void TearDown()
        {
            UsbBoards.Attach(ZalneVikBoard.DeviceInterfaceGuid, new ZalneVikBoard());
        }

        [Test]
        public void LensCurrentModeAndCurrentTest()
        {
            using var pty = OpenPtyOrIgnore();
            var peer = new LensPeer(pty);
            using var lens = new LensAsMicroscopeDriver(pty.Name, dtrEnable: false);

            lens.Connect();

            Assert.That(peer.Commands, Does.Contain("MwDA"));
            Assert.That(lens.Id, Is.EqualTo("LD000042"));
            // Max 256 mA, so one raw step is 0.0625 mA: limits -2048/+2048, current 320.
            Assert.That(lens.CurrentRange.Min.ToMilliAmp(), Is.EqualTo(-128));
            Assert.That(lens.CurrentRange.Max.ToMilliAmp(), Is.EqualTo(128));
            Assert.That(lens.ActualCurrent.ToMilliAmp(), Is.EqualTo(20));

            // The first activation starts at 0 mA; a set current is remembered over
            // deactivation, which drives the lens to 0 mA, and re-applied on activation.
            lens.Activate();
            Assert.That(peer.Raw, Is.EqualTo(0));
            lens.SetCurrent(Current.FromMilliAmp(50));
            Assert.That(SpinWait.SpinUntil(() => lens.ActualCurrent.ToMilliAmp() == 50 && peer.Raw == 800, 3000), Is.True);
            lens.Deactivate();
            Assert.That(peer.Raw, Is.EqualTo(0));
            lens.Activate();
            Assert.That(peer.Raw, Is.EqualTo(800));
            Assert.That(lens.ActualCurrent.ToMilliAmp(), Is.EqualTo(50));
        }

        [Test]
        public void LensConnectFailsOnDeviceErrorTest()
        {
            using var pty = OpenPtyOrIgnore();
            var peer = new LensPeer(pty) { FailOn = "CrUA" };
            using var lens = new LensAsMicroscopeDriver(pty.Name, dtrEnable: false);

            Assert.That(() => lens.Connect(), Throws.InstanceOf<DriverException>());
            Assert.That(lens.IsConnected, Is.False);
        }

        [Test]
        public void LensSettingsKeepTheirCalibrationThroughApplyAndReadBackTest()
        {
            using var lens = new LensAsMicroscopeDriver("unused");
            var stored = new XmlDocument();
            stored.LoadXml("<LensAsMicroscopeSettingsV1 DriverId=\"\"><MagnifyingLens Name=\"Optotune lens\" Magnification=\"10\" ActualMagnification=\"9.8\" /></LensAsMicroscopeSettingsV1>");

            lens.ApplySettings(stored.DocumentElement, _ => { });
            var settings = (LensAsMicroscopeSettingsV1)lens.ReadActiveSettings();
            var written = new StringBuilder();
            using (var writer = XmlWriter.Create(written, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                settings.WriteXml(writer, DriverSettingsType.Global);
            }

            Assert.That(written.ToString(), Does.Contain("Magnification=\"10\" ActualMagnification=\"9.8\""));
            // A calibration measured on the settings' lens is the one the magnification is read from.
            settings.SetActualLensMagnification(settings.TargetLens.AllowedValues.Single(), 9.5);
            Assert.That(lens.GetActiveLens().ActualMagnification, Is.EqualTo(9.5));
        }

        [Test]
        public void ZalneVikApplyAndReadPressureTest()
        {
            using var driver = new ZalneVikDriver();

            driver.Connect();
            driver.ApplyPressure(Pressure.FromMillibar(250));
            driver.LoadCurrentPressure(out var pressure, out var reservoir, out var vacuum);

            Assert.That(pressure.ToMillibar(), Is.EqualTo(250));
            Assert.That(reservoir.ToMillibar(), Is.EqualTo(1200));
            Assert.That(vacuum.ToMillibar(), Is.EqualTo(-850));
            Assert.That(driver.Features.HasFlag(PressureControllerFeatures.FlowSensor), Is.True);
        }

        [Test]
        public void DS457OpenAndBarcodeTest()
        {
            using var pty = OpenPtyOrIgnore();
            var peer = new DS457Peer(pty);
            using var reader = new DS457(pty.Name);

            Assert.That(peer.Opcodes, Is.EqualTo(new byte[] { 0xa3, 0xd3, 0xc6, 0xeb }));

            var barcode = Encoding.ASCII.GetBytes("CL<1<0042");
            using var cancel = new ManualResetEvent(false);
            var read = Task.Run(() => reader.AwaitBarcode(cancel));
            Thread.Sleep(300);
            peer.Scan(barcode);
            Assert.That(read.Wait(5000), Is.True);
            Assert.That(read.Result, Is.EqualTo(barcode));

            // A set cancel event ends the wait without a barcode.
            cancel.Set();
            Assert.That(reader.AwaitBarcode(cancel), Is.Null);
        }

        [Test]
        public void DS457OpenFailsOnNakTest()
        {
            using var pty = OpenPtyOrIgnore();
            var peer = new DS457Peer(pty) { NakParameters = true };

            Assert.That(() => new DS457(pty.Name), Throws.InstanceOf<DS457ProtocolException>().With.Message.Contains("Denied"));
        }

        /// <summary>
        /// A pseudo-terminal from the device stand-in: the driver opens the slave as its serial port,
        /// the stand-in's device is on the master side.
        /// </summary>
        private static SerialLine OpenPtyOrIgnore()
        {
            try
            {
                return SerialLine.OpenPty();
            }
            catch (Exception e) when (e is PlatformNotSupportedException or IOException)
            {
                Assert.Ignore(e.Message);
                throw;
            }
        }
    }
}
