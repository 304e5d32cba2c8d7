// Stand-in for the PalmSens potentiostat SDK: only the members Telvanex calls. Discovery finds one
// stand-in instrument on USB: a cell of a fixed resistance (DummyCellOhm). Once opened and connected,
// it keeps the cell switch, the current range and the potential set, and sends a status every status
// interval: the potential set (0 V with the cell off) and the current it drives through the cell (µA),
// flagged as an overload beyond the current range.
using System;
using System.Collections.Generic;
using System.Threading;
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

        /// <summary>The largest current the range measures, in µA (1 nA for cr1nA, ten times more per step).</summary>
        public double FullScale => 1e-3 * Math.Pow(10, (int)Range);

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
    /// <summary>FTDI USB connection; discovery finds the one stand-in instrument.</summary>
    public class FTDIDevice : Device
    {
        private static readonly FTDIDevice instrument = new FTDIDevice();

        public static Device[] DiscoverDevices(out string error)
        {
            error = string.Empty;
            return new Device[] { instrument };
        }

        public bool IsOpen { get; private set; }

        public override void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("The instrument is already open.");
            IsOpen = true;
        }

        public override void Close() => IsOpen = false;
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
        /// <summary>Resistance of the stand-in instrument's cell.</summary>
        public const double DummyCellOhm = 10000;

        private readonly Timer statusTimer;

        public CommManager(Device device, int statusInterval)
        {
            if (device is PalmSens.Windows.Devices.FTDIDevice ftdi && !ftdi.IsOpen)
                throw new InvalidOperationException("The device is not open.");
            Device = device;
            statusTimer = new Timer(_ => ReceiveStatus?.Invoke(this, new StatusEventArgs(ReadStatus())), null, statusInterval, statusInterval);
        }

        public Device Device { get; }
        public ClientConnection ClientConnection { get; } = new ClientConnection();
        public bool CellOn { get; set; }
        public CurrentRange CurrentRange { get; set; } = new CurrentRange(CurrentRanges.cr1mA);
        public float Potential { get; set; }

        /// <summary>Raised with each status reading the instrument sends.</summary>
        public event EventHandler<StatusEventArgs> ReceiveStatus;

        /// <summary>The potential at the cell (V) and the current through it (µA), from the present settings.</summary>
        private Status ReadStatus()
        {
            double potential = CellOn ? Potential : 0;
            double current = potential / DummyCellOhm * 1e6;
            var range = CurrentRange;
            return new Status
            {
                PotentialReading = new Reading { Value = potential },
                CurrentReading = new Reading { Value = current, ReadingStatus = Math.Abs(current) > range.FullScale ? ReadingStatus.Overload : ReadingStatus.OK },
            };
        }

        public void Dispose()
        {
            statusTimer.Dispose();
            Device.Close();
        }
    }
}
