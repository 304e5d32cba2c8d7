/*
 * Tests for shared infrastructure: driver discovery by interface, sample chopping in signal
 * streams, and routing of log output to the on-screen log list. The probe types declared in the
 * second namespace feed the discovery test. ProbeEnumerator.DeviceCount is static, so each test
 * sets it right before it loads drivers, and the value stays in place for whatever runs next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using Telvanex.Drivers;
using Telvanex.Drivers.SollaNo;
using Telvanex.Drivers.WatlowTemperatureController;
using Telvanex.Drivers.ZalneVik;
using Telvanex.Shared;
using Telvanex.Shared.Logging;

namespace Telvanex.Tests
{
    [TestFixture]
    public class SharedTests
    {
        [Test]
        public void DllLoaderFindsTheDriversInTheNamespacesUnderTheDriversNamespace()
        {
            // Only SollaNo and ZalneVik implement the pressure controller interface, in either
            // order; a third implementation would break this equivalence.
            Assert.That(DllLoader.LoadDrivers<IPressureControllerDriver>().Select(d => d.GetType()),
                Is.EquivalentTo(new[] { typeof(SollaNoDriver), typeof(ZalneVikDriver) }));
            Assert.That(DllLoader.LoadDriver<ITemperatureController>(), Is.TypeOf<WatlowTemperatureControllerDriver>());
            // Discovery finds no implementation of this interface, so TryLoadDriver returns false
            // and sets the out value to null, while LoadDriver throws.
            Assert.That(DllLoader.TryLoadDriver(out IUnimplementedDriver missing), Is.False);
            Assert.That(missing, Is.Null);
            Assert.Throws<InvalidOperationException>(() => DllLoader.LoadDriver<IUnimplementedDriver>());
        }

        [Test]
        public void LoadIConnectableDriversPrefersTheEnumeratorsDevices()
        {
            // With two detected devices, the loader returns the enumerator's drivers, named by
            // index, rather than the directly implementing ProbeDriver.
            ProbeEnumerator.DeviceCount = 2;
            var drivers = DllLoader.LoadIConnectableDrivers<IProbeDriver>();
            Assert.That(drivers.Select(d => d.Name), Is.EqualTo(new[] { "device 0", "device 1" }));

            // No device detected: the driver that implements the interface directly is used.
            ProbeEnumerator.DeviceCount = 0;
            drivers = DllLoader.LoadIConnectableDrivers<IProbeDriver>();
            Assert.That(drivers.Select(d => d.Name), Is.EqualTo(new[] { "single" }));
        }

        [Test]
        public void SignalStreamHandsEachClientNthSampleOrMeanAndVarianceAtItsRate()
        {
            // The stream runs at 100 samples per second, so a 10-per-second client gets one value
            // per 10 samples and a 20-per-second client gets one per 5.
            var stream = new SignalStreamD(100);
            var nth = new List<ChoppedInfo<double>>();
            var averaged = new List<ChoppedInfo<double>>();
            stream.AddClient(10, nth.Add);
            stream.AddClient(20, averaged.Add, ChoppingMode.Average);

            for (int i = 0; i < 100; i++)
            {
                stream.AddData(i);
            }

            // Each nth value is the last sample of its group of 10: samples 0..9 give 9 and
            // samples 90..99 give 99, making ten values in all.
            Assert.That(nth.Select(c => c.Value), Is.EqualTo(Enumerable.Range(0, 10).Select(k => 10.0 * k + 9)));
            Assert.That(averaged, Has.Count.EqualTo(20));
            Assert.That(averaged[0].Value, Is.EqualTo(2.0));     // mean of 0..4
            Assert.That(averaged[0].Variance, Is.EqualTo(2.0));  // population variance of 0..4
            // The last group of five is 95..99, whose mean is 97.
            Assert.That(averaged[19].Value, Is.EqualTo(97.0));
            Assert.That(stream.GetLatest(), Is.EqualTo(99.0));
        }

        [Test]
        public void SignalStreamRejectsBadClientsAndDropsOneWhoseCallbackThrows()
        {
            var stream = new SignalStream<int>(100);
            // A client rate of 0.1 is rejected with an ArgumentException.
            Assert.Throws<ArgumentException>(() => stream.AddClient(0.1, _ => { }));
            Action<ChoppedInfo<int>> callback = _ => { };
            stream.AddClient(10, callback);
            // Registering the same delegate a second time throws, even at a different rate.
            Assert.Throws<InvalidOperationException>(() => stream.AddClient(5, callback));

            int calls = 0;
            stream.AddClient(50, _ => { calls++; throw new InvalidOperationException("client failed"); });
            for (int i = 0; i < 20; i++)
            {
                stream.AddData(i);
            }
            // At 50 per second over 20 samples this client would be due 10 times, but the stream
            // drops it after its first exception, so calls stays 1.
            Assert.That(calls, Is.EqualTo(1));

            // A callback may remove clients while AddData hands out the sample.
            var other = new SignalStream<int>(100);
            other.AddClient(100, _ => { });
            // This callback empties the client list while AddData is still handing the sample to
            // the clients.
            other.AddClient(100, _ => other.DeleteAllClients());
            Assert.DoesNotThrow(() => other.AddData(1));
        }

        [Test]
        public void LogFactoryRoutesAnUnlistedCategoryToTheScreenList()
        {
            var logger = LogFactory.GetLogger("SharedTestsCategory");
            logger.Info("started");
            logger.Error("failed", new InvalidOperationException("boom"));

            // Only entries that mention this test's category are kept, so entries from other
            // categories do not shift the indexes below.
            var entries = LogViewerVM.LogEntries.Where(e => e.Message?.Contains("SharedTestsCategory") == true).ToList();
            Assert.That(entries[0].Message, Is.EqualTo("INFO SharedTestsCategory - started"));
            // An error logged with an exception becomes a CollapsibleLogEntry, and the exception
            // text is held in its Contents.
            var error = (CollapsibleLogEntry)entries[1];
            Assert.That(error.Message, Is.EqualTo("ERROR SharedTestsCategory - failed"));
            Assert.That(error.Contents![0].Message, Does.Contain("boom"));
        }
    }
}

namespace Telvanex.Drivers
{
    /// <summary>
    /// Probe driver interface that is found through both an enumerator and a direct implementation.
    /// </summary>
    public interface IProbeDriver : IConnectableDriver
    {
        string Name { get; }
    }

    /// <summary>
    /// Interface that driver discovery is expected to find no implementation of.
    /// </summary>
    public interface IUnimplementedDriver : IDriver
    {
    }

    public class ProbeDriver : IProbeDriver
    {
        /// <summary>
        /// The second test expects the name "single" when the enumerator detects no device.
        /// </summary>
        public ProbeDriver() : this("single") { }

        public ProbeDriver(string name) => Name = name;

        public string Name { get; }
        public void Connect() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Dispose() { }
    }

    public class ProbeEnumerator : IDeviceEnumerator<IProbeDriver>
    {
        /// <summary>
        /// Shared static count read by DetectDevices; tests set it before each load.
        /// </summary>
        public static int DeviceCount;

        /// <summary>
        /// Creates one driver per count, named "device 0", "device 1" and so on; a count of 0 gives
        /// an empty list.
        /// </summary>
        public IList<IProbeDriver> DetectDevices() =>
            Enumerable.Range(0, DeviceCount).Select(i => (IProbeDriver)new ProbeDriver("device " + i)).ToList();
    }
}
