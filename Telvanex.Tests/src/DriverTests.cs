/*
 * Tests three drivers against local device objects: SollaNoDriver at a URL,
 * WatlowTemperatureControllerDriver on a local port with a register map, and the Hikrobot camera
 * enumerator over the MyCamera device list. Endpoints are set through static members before a
 * driver is created, so the device object must exist first. The tests cover connecting, ranges,
 * writing and reading values, errors passed on to the caller, and which cameras are kept.
 */
using DeviceServer;
using MvCamCtrl.NET;
using NUnit.Framework;
using Telvanex.Drivers;
using Telvanex.Drivers.SollaNo;
using Telvanex.Drivers.WatlowTemperatureController;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    [TestFixture]
    public class SollaNoTests
    {
        /// <summary>The SollaNo controller from the device stand-in, on a free loopback port the driver is pointed at.</summary>
        private static SollaNoDevice StartDevice()
        {
            var device = new SollaNoDevice();
            // The URL is static on the driver, so drivers created afterwards talk to this device.
            SollaNoDriver.ApiServerUrl = device.Url;
            return device;
        }

        [Test]
        public void ConnectSetTargetAndReadPressure()
        {
            using var device = StartDevice();
            using (var driver = new SollaNoDriver())
            {
                driver.Connect();
                Assert.That(driver.Range.Max.ToMillibar(), Is.EqualTo(1000));
                // The vacuum reservoir range read from the device is -900 to -100 mbar.
                Assert.That((driver.VacuumReservoirRange.Min, driver.VacuumReservoirRange.Max), Is.EqualTo((-900f, -100f)));

                driver.ApplyPressure(Pressure.FromMillibar(250));
                // Target is the value the device received.
                Assert.That(device.Target, Is.EqualTo(250));

                driver.LoadCurrentPressure(out var pressure, out var pressureReservoir, out var vacuumReservoir);
                Assert.That(pressure.ToMillibar(), Is.EqualTo(250));
                Assert.That(pressureReservoir.ToMillibar(), Is.EqualTo(1100));
                Assert.That(vacuumReservoir.ToMillibar(), Is.EqualTo(-850));
            }

            // Read after the using block, so it shows the state disposal left the device in.
            Assert.That(device.Mode, Is.EqualTo("idle"));
        }

        [Test]
        public void ErrorsReachTheCaller()
        {
            using var device = StartDevice();
            // With range queries failing on the device, Connect throws.
            device.RangeFails = true;
            using (var failing = new SollaNoDriver())
            {
                Assert.That(() => failing.Connect(), Throws.Exception);
            }

            device.RangeFails = false;
            using var driver = new SollaNoDriver();
            driver.Connect();
            // 1001 mbar is just above the 1000 maximum, so the driver throws before writing and
            // TargetWrites stays zero.
            Assert.That(() => driver.ApplyPressure(Pressure.FromMillibar(1001)), Throws.Exception);
            Assert.That(device.TargetWrites, Is.Zero);

            // A device error is counted; the tenth in a row ends the driver with a FatalException.
            device.CurState = 1;
            // CurState 1 makes each read an error; nine reads return normally, so the limit is hit
            // exactly on the tenth.
            for (int i = 0; i < 9; i++)
            {
                driver.LoadCurrentPressure(out _, out _, out _);
            }
            Assert.That(() => driver.LoadCurrentPressure(out _, out _, out _), Throws.TypeOf<FatalException>());
        }

        /// <summary>After a lagging pull raised the subsampling, pulls without new tuples are no errors.</summary>
        [Test]
        public void PullsWithoutNewTuplesAfterALagAreNoErrors()
        {
            using var device = StartDevice();
            using var driver = new SollaNoDriver();
            driver.Connect();
            // Lag 2 makes the next pull lag; Count 0 afterwards leaves no new tuples, and ten such
            // pulls, as many as the error limit, must not throw.
            device.Lag = 2;
            driver.LoadCurrentPressure(out _, out _, out _);

            device.Count = 0;
            for (int i = 0; i < 10; i++)
            {
                driver.LoadCurrentPressure(out _, out _, out _);
            }
        }
    }

    [TestFixture]
    public class WatlowTests
    {
        [Test]
        public void ReadTemperatureAndWriteSetpoint()
        {
            using var device = new WatlowDevice();
            // Port is static and must be set before the driver is created.
            WatlowTemperatureControllerDriver.Port = device.Port;
            // 37.5 °C is 0x42160000: low word first.
            device.Registers[240] = 0x0000;
            device.Registers[241] = 0x4216;

            using var driver = new WatlowTemperatureControllerDriver();
            driver.Connect("127.0.0.1");
            Assert.That(driver.GetTemperature(), Is.EqualTo(37.5f));

            driver.SetTemperatureSetpoint(42.3f);
            // The setpoint's float bits are split as in the read: low 16 bits in 2160, high 16
            // bits in 2161.
            int bits = BitConverter.SingleToInt32Bits(42.3f);
            Assert.That((device.Registers[2160], device.Registers[2161]), Is.EqualTo(((ushort)bits, (ushort)(bits >> 16))));
            Assert.That(driver.GetTemperatureSetpoint(), Is.EqualTo(42.3f));
        }

        [Test]
        public void ControlModeFollowsTheSwitch()
        {
            using var device = new WatlowDevice();
            WatlowTemperatureControllerDriver.Port = device.Port;
            using var driver = new WatlowTemperatureControllerDriver();
            driver.Connect("127.0.0.1");

            // On then off checks that IsControlModeActive follows the state both ways.
            driver.TurnTemperatureControlOn();
            Assert.That(driver.IsControlModeActive(), Is.True);
            driver.TurnTemperatureControlOff();
            Assert.That(driver.IsControlModeActive(), Is.False);
        }
    }

    [TestFixture]
    public class HikrobotTests
    {
        private static MyCamera.MV_CC_DEVICE_INFO Camera(uint layer, uint ip)
        {
            // A 540-byte GigE info buffer with the address at offset 8 in platform byte order;
            // nMacAddrLow carries the same value, so the expected id is that value as 12 hex
            // digits.
            var gigE = new byte[540];
            BitConverter.GetBytes(ip).CopyTo(gigE, 8);
            return new MyCamera.MV_CC_DEVICE_INFO { nTLayerType = layer, nMacAddrLow = ip, nReserved = new uint[4], SpecialInfo = { stGigEInfo = gigE } };
        }

        [Test]
        public void KeepsOnlyCamerasAtTheStaticAddresses()
        {
            // MyCamera.Devices is shared, so the attached list is saved here and restored in
            // finally.
            var attached = MyCamera.Devices.ToArray();
            MyCamera.Devices.Clear();
            MyCamera.Devices.AddRange([
                Camera(MyCamera.MV_GIGE_DEVICE, 0xA9FE646F),   // 169.254.100.111
                Camera(MyCamera.MV_GIGE_DEVICE, 0xA9FE6470),   // 169.254.100.112
                Camera(MyCamera.MV_USB_DEVICE, 0xA9FE646E),
                Camera(MyCamera.MV_GIGE_DEVICE, 0xA9FE646E)]); // 169.254.100.110
            try
            {
                var found = new HikrobotCameraEnumerator().DetectDevices().Select(d => d.Id);
                // The USB camera and the GigE camera ending in 6470 are dropped; the two kept stay
                // in list order.
                Assert.That(found, Is.EqualTo(new[] { "0000A9FE646F", "0000A9FE646E" }));
            }
            finally
            {
                MyCamera.Devices.Clear();
                MyCamera.Devices.AddRange(attached);
            }
        }
    }
}
