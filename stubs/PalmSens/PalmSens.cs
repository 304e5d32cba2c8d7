// Stand-in for the PalmSens potentiostat SDK: only the members Telvanex calls. Discovery finds no
// instrument, so the program runs as on a machine with no potentiostat attached.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PalmSens.Comm;
using PalmSens.Devices;

namespace PalmSens
{
    public enum CurrentRanges { cr1nA, cr10nA, cr100nA, cr1uA, cr10uA, cr100uA, cr1mA, cr10mA }

    public class CurrentRange
    {
        private static readonly string[] Names = { "1 nA", "10 nA", "100 nA", "1 uA", "10 uA", "100 uA", "1 mA", "10 mA" };

        public CurrentRange(CurrentRanges range) { Range = range; }

        public CurrentRanges Range { get; }

        public override string ToString() => Names[(int)Range];
    }
}

namespace PalmSens.Devices
{
    /// <summary>A potentiostat connection found by discovery.</summary>
    public abstract class Device
    {
        public abstract void Open();
        public abstract void Close();
    }

    public class DeviceList
    {
        public delegate Device[] DiscoverDevicesFunc(out string error);

        private readonly List<DiscoverDevicesFunc> discoverers;

        public DeviceList(List<DiscoverDevicesFunc> discoverers) { this.discoverers = discoverers; }

        /// <summary>Devices of every discoverer; <paramref name="error"/> joins their error texts.</summary>
        public Device[] GetAvailableDevices(out string error, bool includeBluetooth, bool includeSerial)
        {
            var devices = new List<Device>();
            var errors = new List<string>();
            foreach (var discover in discoverers)
            {
                devices.AddRange(discover(out string e));
                if (!string.IsNullOrEmpty(e)) errors.Add(e);
            }
            error = string.Join(Environment.NewLine, errors);
            return devices.ToArray();
        }
    }
}

namespace PalmSens.Windows.Devices
{
    /// <summary>FTDI USB connection; no FTDI driver is present here, so none is found.</summary>
    public class FTDIDevice : Device
    {
        public static Device[] DiscoverDevices(out string error)
        {
            error = string.Empty;
            return Array.Empty<Device>();
        }

        public override void Open() => throw new InvalidOperationException("No PalmSens instrument attached.");
        public override void Close() { }
    }
}

namespace PalmSens.Comm
{
    public enum ReadingStatus { OK, Overload, Underload, OverloadWarning }

    public class Reading
    {
        public double Value { get; set; }
        public ReadingStatus ReadingStatus { get; set; }
    }

    public class Status
    {
        public Reading PotentialReading { get; set; } = new Reading();
        public Reading CurrentReading { get; set; } = new Reading();
    }

    public class StatusEventArgs : EventArgs
    {
        private readonly Status status;

        public StatusEventArgs(Status status) { this.status = status; }

        public Status GetStatus() => status;
    }

    /// <summary>Runs the work handed to it one item after another, as the SDK's connection thread does.</summary>
    public class ClientConnection
    {
        private Task last = Task.CompletedTask;
        private readonly object gate = new object();

        public Task Run(Action action)
        {
            lock (gate) return last = last.ContinueWith(_ => action(), TaskScheduler.Default);
        }

        public Task<T> Run<T>(Task<T> task)
        {
            lock (gate) last = last.ContinueWith(_ => task.RunSynchronously(), TaskScheduler.Default);
            return task;
        }
    }

    /// <summary>Connection to an opened device: cell switch, current range and potential.</summary>
    public class CommManager : IDisposable
    {
        public CommManager(Device device, int statusInterval)
        {
            Device = device;
        }

        public Device Device { get; }
        public ClientConnection ClientConnection { get; } = new ClientConnection();
        public bool CellOn { get; set; }
        public CurrentRange CurrentRange { get; set; } = new CurrentRange(CurrentRanges.cr1mA);
        public float Potential { get; set; }

        /// <summary>Raised with each status reading the instrument sends.</summary>
        public event EventHandler<StatusEventArgs> ReceiveStatus;

        public void Dispose() => Device.Close();
    }
}
