/*
 * Drives a pressure controller over a Protocol link. Connect opens the link and reads the firmware
 * status; in application mode it also reads the revisions, the pressure range and the reservoir
 * bounds. Startup boots from the bootloader if needed, then starts a thread-pool loop that polls
 * pressures about every 96 ms into raw and averaged histories. ApplyPressure either sends one
 * target or ramps toward it on a background task. Application commands are serialized on
 * pressureCommLock, which the polling loop, SetPressure and LoadCurrentPressure share. Connect
 * must run before Startup, and Shutdown or Disconnect clear the status and end polling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using log4net;

namespace Telvanex.Drivers.ZalneVik
{
    /// <summary>
    /// This driver implements the communication for the new MFCS serial interface
    /// </summary>
    public class ZalneVikDriver : IPressureControllerDriver, IDisposable
    {
        /// <summary>
        /// Decoded from the one-byte status reply; GetFirmwareStatus(byte[]) rejects any byte not
        /// listed here. Startup continues only from BootloaderRunning or ApplicationRunning.
        /// </summary>
        internal enum FirmwareStatus : byte
        {
            BootloaderRunning = 0x10,
            BootloaderError = 0x11,
            BootloaderInvalidFw = 0x12,
            BootloaderWritingFw = 0x13,
            ApplicationRunning = 0x20,
            ApplicationError = 0x21,
            HardwareError = 0x22
        }

        /// <summary>
        /// Not byte-typed, so each value is cast to byte before it is sent; only bootloader-mode
        /// paths use these (Boot and ReadInfo).
        /// </summary>
        internal enum BootCommands
        {
            GetStatus = 0x00,
            StartWriteFirmware = 0x10,
            WriteFirmwareRecord = 0x11,
            EndWriteFirmware = 0x12,
            Boot = 0x20,
            ReadInfo = 0x21
        }

        // ReSharper disable once InconsistentNaming
        protected enum Commands : byte
        {
            /// <summary>
            /// Has the same byte as BootCommands.GetStatus, which lets Connect query the status
            /// through this enum before it knows whether the bootloader or the application is
            /// running.
            /// </summary>
            GetStatus = 0x00,
            Shutdown = 0x40,
            SetSpeed = 0x41,
            GetSpeed = 0x42,
            SetBounds = 0x43,
            GetBounds = 0x44,
            ApplyPressure = 0x45,
            BuildPressure = 0x46,
            ReadPressure = 0x47,
            Compute = 0x48,
            GetRevision = 0x49,
            SetPIDParams = 0x4B,
            ReadSensorConfig = 0x51,
            GetPIDParams = 0x52,
            EnableFlowSensor = 0x53,
            ReadFlowSensor = 0x54,
            GetSerial = 0x55,
            EnablePressureRegulation = 0x56,
        }

        internal enum Answers : byte
        {
            ErrorMessage = 0x01,
            ReadPressure = 0x47,
            PerformanceTestData = 0x37
        }

        internal enum SetupCommands : byte
        {
            WriteEEPROM = 0x31,
            CalibrateSensors = 0x32,
            CalibrateDrainValves = 0x33,
            MeasureDrainValves = 0x3B,
            ComponentTest = 0x34,
            AirTightnessTest = 0x35,
            PerformanceTest = 0x36
        }

        /// <summary>
        /// Number of newest raw samples averaged into each filtered history entry; fewer are used
        /// until that many exist.
        /// </summary>
        internal const int ROLLING_AVG_COUNT = 3;
        /// <summary>
        /// Reply timeout in milliseconds, passed to every SendReceive call.
        /// </summary>
        internal const int COMMUNICATION_TIMEOUT = 1000; // in ms
        /// <summary>
        /// The .NET "D" format is 32 hex digits with four hyphens, 36 characters in all, which
        /// matches the length check in ReadSerialNumber.
        /// </summary>
        internal const string FIRMWARE_GUID_FORMAT = "D";
        internal const string EXCEPTION_DRIVER_NAME = "ZalneVik";
        internal const string VERSION_PRESSURE_CONTROLLER = "MFCS2";

        /// <summary>
        /// Sleep between polls; 1000 / 96 ≈ 10.42 is also the sample rate given to the history
        /// buffers, although each real cycle also includes the read time.
        /// </summary>
        private const ushort PRESSURE_READ_DELAY = 96; // "=10.416666666666666 Hz (in ms)"

        /// <summary>
        /// Replaced on every ApplyPressure after the old one is cancelled, so a running ramp sees
        /// its own token cancelled and stops.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Set by ReadHwInfo and compared against 0x15 (sensor config query) and 0x18 (flow sensor
        /// support).
        /// </summary>
        protected ushort firmwareRevision;
        private ushort hardwareRevision;
        /// <summary>
        /// Null means not connected; Connect and Boot set it, Disconnect clears it, and Startup,
        /// Shutdown, ReadHwInfo and ReadRevisionNumbers all branch on it.
        /// </summary>
        private FirmwareStatus? firmwareStatus;

        private bool disposed;
        /// <summary>
        /// Loop condition of ObservePressure; clearing it ends the loop after the current
        /// iteration.
        /// </summary>
        private bool pollPressure;
        /// <summary>
        /// Set by Shutdown and cleared by StartPollingPressure, so that a polling failure caused by
        /// the device going down is not reported as an error.
        /// </summary>
        private bool shuttingDown;
        private Protocol protocol;

        /// <summary>
        /// The last pressure the device accepted through SetPressure; it is the starting point of a
        /// ramp and picks the output channel in LoadCurrentPressure.
        /// </summary>
        private Pressure targetPressure;

        private readonly ILog logger;
        /// <summary>
        /// Stored by StartPollingPressure; receives exceptions from the polling loop and from ramp
        /// tasks, which have no caller to throw to.
        /// </summary>
        private Action<Exception> asynchErrorReporter;
        /// <summary>
        /// Monitor locks are re-entrant, so LoadCurrentPressure and SetPressure can hold this lock
        /// and still call SendReceive, which takes it again.
        /// </summary>
        private readonly object pressureCommLock;
        // these fields hold 96ms refresh pressure values
        private StreamDataAcquisitionFS pressureHistoryRaw;
        private StreamDataAcquisitionFS pressureReservoirHistoryRaw;
        private StreamDataAcquisitionFS vacuumReservoirHistoryRaw;

        /// <summary>
        /// Does no I/O; Connect must be called before any device command.
        /// </summary>
        public ZalneVikDriver()
        {
            pressureCommLock = new object();
            logger = LogFactory.GetLogger(typeof(ZalneVikDriver));
        }

        #region IPressureControllerDriver Members

        #region Properties

        /// <summary>
        /// Set by InitializeRange; SetPressure throws for targets outside it.
        /// </summary>
        public Range<Pressure> Range { get; private set; }
        public Range<float> PressureReservoirRange { get; private set; }
        public Range<float> VacuumReservoirRange { get; private set; }

        /// <summary>
        /// Null until Startup starts polling; StartPollingPressure creates a new buffer each time,
        /// so older samples are dropped.
        /// </summary>
        public StreamDataAcquisitionFS PressureHistory { get; private set; }
        public StreamDataAcquisitionFS PressureReservoirHistory { get; private set; }
        public StreamDataAcquisitionFS VacuumReservoirHistory { get; private set; }

        /// <summary>
        /// ReadHwInfo only ORs in FlowSensor for firmware 0x18 or later; nothing here clears the
        /// flag.
        /// </summary>
        public PressureControllerFeatures Features { get; private set; }

        public Pressure PressureStepPositive { get; private set; }
        public Pressure PressureStepNegative { get; private set; }
        public Time TimeStepPositive { get; private set; }
        public Time TimeStepNegative { get; private set; }

        /// <summary>
        /// Chooses between a stepped background ramp and a single synchronous set in ApplyPressure.
        /// </summary>
        public bool DoesChangePressureGradually { get; private set; }

        #endregion

        #region Life Cycle

        /// <summary>
        /// In bootloader mode this reads nothing more; range, bounds and revisions are read in
        /// Startup after Boot.
        /// </summary>
        public virtual void Connect()
        {
            InitProtocol();
            firmwareStatus = GetFirmwareStatus();
            if (firmwareStatus == FirmwareStatus.ApplicationRunning)
                InitApplicationMode();
        }

        /// <summary>
        /// Throws unless Connect has set a status. From the bootloader it boots, reads the
        /// application info and starts polling; from the application it only starts polling.
        /// </summary>
        public virtual void Startup(Action<Exception> asyncErrorReporter, Action<Exception> displayStatusWarning = null)
        {
            if (!firmwareStatus.HasValue)
                throw new DriverException("Device must be connected before it can be started", EXCEPTION_DRIVER_NAME);

            switch (firmwareStatus)
            {
                case FirmwareStatus.BootloaderRunning:
                    Boot();
                    InitApplicationMode();
                    StartPollingPressure(asyncErrorReporter);
                    break;
                case FirmwareStatus.ApplicationRunning:
                    StartPollingPressure(asyncErrorReporter);
                    break;
                default:
                    throw new DriverException("Device was in unexpected firmware state: " + firmwareStatus.Value,
                        EXCEPTION_DRIVER_NAME);
            }
        }

        /// <summary>
        /// Returns silently when not connected and throws unless the application is running.
        /// Shutdown is sent without waiting for a reply, then the link is closed.
        /// </summary>
        public virtual void Shutdown()
        {
            if (!firmwareStatus.HasValue)
            {
                return;
            }
            
            if (firmwareStatus.Value != FirmwareStatus.ApplicationRunning)
            {
                throw new DriverException("Device must be started before it can be shut down", EXCEPTION_DRIVER_NAME);
            }
            
            // Set before the command so that the polling loop, failing as the device stops,
            // returns quietly.
            shuttingDown = true;
            Send(Commands.Shutdown);
            Disconnect();
        }

        /// <summary>
        /// Clears pollPressure before closing, so the loop stops; a read already in flight may then
        /// fail and is suppressed only when shuttingDown or disposed is set. The null check makes
        /// repeated calls harmless.
        /// </summary>
        public virtual void Disconnect()
        {
            pollPressure = false;
            firmwareStatus = null;
            if (protocol == null)
                return;

            protocol.Close();
            protocol = null;
        }

        #endregion

        #region Pressure

        /// <summary>
        /// The ReadPressure reply holds four floats in millibar: pressure reservoir at offset 0,
        /// vacuum reservoir at offset 8, and two output readings at 4 and 12.
        /// </summary>
        public void LoadCurrentPressure(out Pressure currentPressure, out Pressure currentPressureReservoir,
            out Pressure currentVacuumReservoir)
        {
            byte[] currentPressures;
            lock (pressureCommLock)
                currentPressures = SendReceive(Commands.ReadPressure);

            // The output reading depends on the sign of the current target: for example, a target
            // of 300 mbar reads offset 4 and a target of -100 mbar reads offset 12.
            int pressureValueIndex = targetPressure.ToMillibar() >= 0 ? 4 : 12;
            float currentPressureValue = BitConverter.ToSingle(currentPressures, pressureValueIndex);
            float currentPressureValueReservoir = BitConverter.ToSingle(currentPressures, 0);
            float currentVacuumValueReservoir = BitConverter.ToSingle(currentPressures, 8);

            currentPressure = Pressure.FromMillibar(currentPressureValue);
            currentPressureReservoir = Pressure.FromMillibar(currentPressureValueReservoir);
            currentVacuumReservoir = Pressure.FromMillibar(currentVacuumValueReservoir);
        }

        /// <summary>
        /// Cancels any running ramp before starting anything new. In gradual mode the ramp runs on
        /// Task.Run and this returns before the pressure is reached, and ramp errors go only to
        /// asynchErrorReporter. In direct mode the set is synchronous and its exceptions reach the
        /// caller.
        /// </summary>
        public void ApplyPressure(Pressure newPressure)
        {
            logger.Debug($"Starting to apply new pressure {newPressure}");

            cancellationTokenSource.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            if (DoesChangePressureGradually)
                Task.Run(() => ChangePressureGradually(newPressure, token));
            else
                SetPressure(newPressure);

            logger.Debug($"Applied new pressure {newPressure}");
        }

        /// <summary>
        /// Range check throws before anything is sent. targetPressure is updated under the lock
        /// only after the device replies, so a failed send leaves the old target in place.
        /// </summary>
        private void SetPressure(Pressure p)
        {
            logger.Debug($"Setting pressure {p}");
            Range.EnsureIsWithinRange(p);
            var payload = BitConverter.GetBytes((float)p.ToMillibar());
            lock (pressureCommLock)
            {
                var sw = Stopwatch.StartNew();
                SendReceive(Commands.ApplyPressure, payload);
                sw.Stop();
                logger.Debug($"Set pressure {p} in {sw.ElapsedMilliseconds}ms");
                targetPressure = p;
            }
        }

        /// <summary>
        /// Validates the step settings, then takes fixed steps from targetPressure toward
        /// newPressure while the remaining distance exceeds one step, then sets the exact value.
        /// Example: target 0, new 250, step +100: sets 100, waits, sets 200, waits; the remaining
        /// 50 is not above 100, so it sets 250.
        /// </summary>
        private async Task ChangePressureGradually(Pressure newPressure, CancellationToken cancellationToken)
        {
            try
            {
                if (PressureStepPositive.ToMillibar() <= 0)
                {
                    throw new InvalidOperationException("PressureStepPositive must be a positive value");
                }
                if (PressureStepNegative.ToMillibar() >= 0)
                {
                    throw new InvalidOperationException("PressureStepNegative must be a negative value");
                }
                if (TimeStepPositive.ToMilliseconds() <= 0)
                {
                    throw new InvalidOperationException("TimeStepPositive must be a positive value");
                }
                if (TimeStepNegative.ToMilliseconds() <= 0)
                {
                    throw new InvalidOperationException("TimeStepNegative must be a positive value");
                }

                // A zero difference returns without sending anything.
                var signum = Math.Sign(newPressure.ToMillibar() - targetPressure.ToMillibar());
                double stepSize = 0;
                int timeStep = 0;
                switch (signum)
                {
                    case 1:
                        stepSize = PressureStepPositive.ToMillibar();
                        timeStep = (int)TimeStepPositive.ToMilliseconds();
                        break;
                    case -1:
                        stepSize = PressureStepNegative.ToMillibar();
                        timeStep = (int)TimeStepNegative.ToMilliseconds();
                        break;
                    case 0:
                        return;
                }

                while (Math.Abs(targetPressure.ToMillibar() - newPressure.ToMillibar()) > Math.Abs(stepSize))
                {
                    // Checked before every step; a cancellation during Task.Delay instead raises
                    // TaskCanceledException, which is swallowed. In both cases the final exact set
                    // is skipped.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    SetPressure(Pressure.FromMillibar(targetPressure.ToMillibar() + stepSize));

                    var sw = Stopwatch.StartNew();
                    await Task.Delay(timeStep, cancellationToken);
                    sw.Stop();
                    logger.Debug($"Waited for {sw.ElapsedMilliseconds}ms after applying pressure {targetPressure}");
                }

                SetPressure(newPressure);
            }
            catch (TaskCanceledException) { }
            catch (Exception e)
            {
                // Validation failures land here too, so bad step settings are reported
                // asynchronously instead of being thrown to the caller of ApplyPressure.
                logger.Error(e);
                asynchErrorReporter?.Invoke(e);
            }
        }

        public void ReleasePressure()
        {
            // Goes through ApplyPressure, so it also ramps when gradual mode is on.
            ApplyPressure(Pressure.FromMillibar(0));
        }

        /// <summary>
        /// The payload is the 4-byte index followed by the ASCII bytes of mode. For example, index
        /// 2 with mode "ab" gives 6 bytes. Encoding.ASCII turns non-ASCII characters into '?'. The
        /// result is the int in the first 4 reply bytes.
        /// </summary>
        public int GetCalibration(string mode, int index)
        {
            var idx = BitConverter.GetBytes(index);
            var modeBytes = Encoding.ASCII.GetBytes(mode);

            var payload = idx
                .Concat(modeBytes)
                .ToArray();

            var response = SendReceive(Commands.Compute, payload);
            return BitConverter.ToInt32(response, 0);
        }

        /// <summary>
        /// Sends 16 bytes as four floats in the same order that GetControlLoopConfig reads them
        /// back; the reply is ignored.
        /// </summary>
        public void SetControlLoopConfig(float pPressure, float iPressure, float pVacuum, float iVacuum)
        {
            var payload = new List<byte>();
            payload.AddRange(BitConverter.GetBytes(pPressure));
            payload.AddRange(BitConverter.GetBytes(iPressure));
            payload.AddRange(BitConverter.GetBytes(pVacuum));
            payload.AddRange(BitConverter.GetBytes(iVacuum));
            SendReceive(Commands.SetPIDParams, payload.ToArray());
        }

        /// <summary>
        /// Only a DriverException from the request is wrapped; parsing errors from a short reply
        /// pass through unchanged.
        /// </summary>
        public void GetControlLoopConfig(out float pPressure, out float iPressure, out float pVacuum, out float iVacuum)
        {
            byte[] response;
            try
            {
                response = this.SendReceive(Commands.GetPIDParams);
            }
            catch (DriverException e)
            {
                throw new DriverException("The PID values cannot be read", EXCEPTION_DRIVER_NAME, e);
            }

            pPressure = BitConverter.ToSingle(response, 0);
            iPressure = BitConverter.ToSingle(response, 4);
            pVacuum = BitConverter.ToSingle(response, 8);
            iVacuum = BitConverter.ToSingle(response, 12);
        }

        #endregion

        #region Flow Sensor

        /// <summary>
        /// If enabling fails, disables and enables once more; returns false if either retry step
        /// fails. Firmware older than 0x18 makes the private overload throw.
        /// </summary>
        public bool EnableFlowSensor()
        {
            if (!EnableFlowSensor(true))
            {
                if (!EnableFlowSensor(false) || !EnableFlowSensor(true))
                    return false;
            }
            return true;
        }

        public bool DisableFlowSensor()
        {
            return EnableFlowSensor(false);
        }

        /// <summary>
        /// Below firmware 0x18 it returns NaN values and false without contacting the device.
        /// Otherwise it reads pascal at offset 0 and Celsius at offset 4, and reports failure when
        /// the pressure value is NaN.
        /// </summary>
        public bool LoadFlowDifferentialPressure(out Pressure differentialPressure, out Temperature temperature)
        {
            if (firmwareRevision < 0x18) // 1.8
            {
                differentialPressure = Pressure.FromMillibar(Double.NaN);
                temperature = Temperature.FromCelsius(Double.NaN);
                return false;
            }
            var flowSensorValues = this.SendReceive(Commands.ReadFlowSensor);
            var differentialPressureValue = BitConverter.ToSingle(flowSensorValues, 0);
            differentialPressure = Pressure.FromPascal(differentialPressureValue);
            temperature = Temperature.FromCelsius(BitConverter.ToSingle(flowSensorValues, 4));
            return !Single.IsNaN(differentialPressureValue);
        }

        #endregion

        #region HW info

        /// <summary>
        /// Needs exactly 36 ASCII characters; Guid.ParseExact throws FormatException when they do
        /// not form a "D"-format GUID.
        /// </summary>
        public Guid ReadSerialNumber()
        {
            var serialBytes = this.SendReceive(Commands.GetSerial);
            if (serialBytes.Length != 36)
                throw new DriverException("Unexpected length of serial number", EXCEPTION_DRIVER_NAME);
            return Guid.ParseExact(Encoding.ASCII.GetString(serialBytes), FIRMWARE_GUID_FORMAT);
        }

        /// <summary>
        /// Queries the device again on every call instead of returning cached values, and so can
        /// also add the FlowSensor feature.
        /// </summary>
        public void ReadRevisionNumbers(out ushort hardwareRevision, out ushort firmwareRevision)
        {
            if (!this.firmwareStatus.HasValue)
                throw new DriverException("Device is not connected", EXCEPTION_DRIVER_NAME);
            this.ReadHwInfo();
            hardwareRevision = this.hardwareRevision;
            firmwareRevision = this.firmwareRevision;
        }

        #endregion
        #endregion
        #region internal stuff
        /// <summary>
        /// Creates and opens a new Protocol and replaces the field with it.
        /// </summary>
        internal void InitProtocol()
        {
            protocol = new Protocol();
            protocol.Open();
        }

        internal FirmwareStatus GetFirmwareStatus()
        {
            var status = this.SendReceive(Commands.GetStatus);
            return GetFirmwareStatus(status);
        }

        /// <summary>
        /// Boot is sent without reading a reply; the link is closed, the code waits a fixed 2800
        /// ms, reopens, and requires the application to report running.
        /// </summary>
        internal void Boot()
        {
            Send(BootCommands.Boot);
            protocol.Close();
            Thread.Sleep(2800);
            InitProtocol();
            firmwareStatus = GetFirmwareStatus();
            if (firmwareStatus != FirmwareStatus.ApplicationRunning)
            {
                throw new DriverException("Error while booting device", EXCEPTION_DRIVER_NAME);
            }
        }

        /// <summary>
        /// ReadHwInfo must run first, because InitializeRange decides on the firmwareRevision that
        /// it sets.
        /// </summary>
        internal void InitApplicationMode()
        {
            ReadHwInfo();
            InitializeRange();
            InitializeBounds();
        }

        /// <summary>
        /// Resets shuttingDown and creates fresh histories before setting the loop going, so each
        /// start begins with empty buffers; the loop runs on a thread-pool thread.
        /// </summary>
        private void StartPollingPressure(Action<Exception> asynchErrorReporter)
        {
            shuttingDown = false;
            this.asynchErrorReporter = asynchErrorReporter;
            pollPressure = true;
            var frequency = 1000.0 / PRESSURE_READ_DELAY;
            // raw pressure history: 20 Seconds
            pressureHistoryRaw = new StreamDataAcquisitionFS(frequency, 200);

            // filtered pressure history: 20 Seconds
            PressureHistory = new StreamDataAcquisitionFS(frequency, 200);

            // raw pressure reservoir history: 10 Seconds
            pressureReservoirHistoryRaw = new StreamDataAcquisitionFS(frequency, 100);

            // filtered pressure reservoir history: 10 Seconds
            PressureReservoirHistory = new StreamDataAcquisitionFS(frequency, 100);

            // raw vacuum reservoir history: 10 Seconds
            vacuumReservoirHistoryRaw = new StreamDataAcquisitionFS(frequency, 100);

            // filtered vacuum reservoir history: 10 Seconds
            VacuumReservoirHistory = new StreamDataAcquisitionFS(frequency, 100);
            ThreadPool.QueueUserWorkItem(_ => ObservePressure());
        }

        /// <summary>
        /// BitConverter.GetBytes(bool) yields one byte; the first reply byte, read as a bool, is
        /// the result.
        /// </summary>
        private bool EnableFlowSensor(bool enable)
        {
            if (firmwareRevision < 0x18) // 1.8
                throw new DriverException(
                    "The current firmware version does not support the flow sensor, please check the driver features first",
                    EXCEPTION_DRIVER_NAME);
            var ret = this.SendReceive(Commands.EnableFlowSensor, BitConverter.GetBytes(enable));
            logger.Debug(BitConverter.ToBoolean(ret, 0)
                ? ((enable ? "enabled" : "disabled") + " flow sensor")
                : ("failed to " + (enable ? "enable" : "disable") + " flow sensor"));
            return BitConverter.ToBoolean(ret, 0);
        }

        /// <exception cref="DriverException">driver interaction error.</exception>
        private void ReadHwInfo()
        {
            byte[] versionInfo;
            // Reading .Value throws InvalidOperationException when no status is set; bootloader
            // and application use different info commands with the same reply layout.
            switch (this.firmwareStatus.Value)
            {
                case FirmwareStatus.BootloaderRunning:
                    versionInfo = this.SendReceive(BootCommands.ReadInfo, new byte[0]);
                    break;
                case FirmwareStatus.ApplicationRunning:
                    versionInfo = this.SendReceive(Commands.GetRevision);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("firmwareStatus");
            }

            if (versionInfo.Length < 4)
                throw new DriverException("Expected response length", EXCEPTION_DRIVER_NAME);
            // Hardware revision is in bytes 0–1 and firmware revision in bytes 2–3, so 0x0018 here
            // is the value the "1.8" checks test against.
            this.hardwareRevision = BitConverter.ToUInt16(versionInfo, 0);
            this.firmwareRevision = BitConverter.ToUInt16(versionInfo, 2);
            if (this.firmwareRevision >= 0x0018)
                this.Features |= PressureControllerFeatures.FlowSensor;
        }

        /// <summary>
        /// Firmware below 0x15 cannot be asked about its sensor and gets -800..1000 mbar; sensor
        /// type 2 narrows the range to ±200 mbar, and every other type keeps the wide range.
        /// </summary>
        private void InitializeRange()
        {
            if (this.firmwareRevision >= 0x0015)
            {
                byte[] sensorConfig = this.SendReceive(Commands.ReadSensorConfig);
                if (sensorConfig.Length != 2)
                    throw new DriverException("Unexpected response length", EXCEPTION_DRIVER_NAME);
                var sensorType = BitConverter.ToUInt16(sensorConfig, 0);
                switch (sensorType)
                {
                    case 0:
                        this.Range = new Range<Pressure>(Pressure.FromMillibar(-800), Pressure.FromMillibar(1000));
                        break;
                    case 1:
                        this.Range = new Range<Pressure>(Pressure.FromMillibar(-800), Pressure.FromMillibar(1000));
                        break;
                    case 2:
                        this.Range = new Range<Pressure>(Pressure.FromMillibar(-200), Pressure.FromMillibar(200));
                        break;
                    default:
                        this.Range = new Range<Pressure>(Pressure.FromMillibar(-800), Pressure.FromMillibar(1000));
                        break;
                }
            }
            else
            {
                this.Range = new Range<Pressure>(Pressure.FromMillibar(-800), Pressure.FromMillibar(1000));
            }
        }

        private void InitializeBounds()
        {
            // The reply holds four floats: the pressure reservoir range comes from offsets 0 and
            // 4, and the vacuum reservoir range from offsets 8 and 12.
            byte[] boundsResponse = this.SendReceive(Commands.GetBounds);
            float lowBound = BitConverter.ToSingle(boundsResponse, 0);
            float highBound = BitConverter.ToSingle(boundsResponse, 4);
            float vacuumResBound = BitConverter.ToSingle(boundsResponse, 8);
            float vacuumDevBound = BitConverter.ToSingle(boundsResponse, 12);
            this.PressureReservoirRange = new Range<float>(lowBound, highBound);
            this.VacuumReservoirRange = new Range<float>(vacuumResBound, vacuumDevBound);
        }

        /// <summary>
        /// Each pass reads all three pressures, appends them raw, then appends the mean of the
        /// newest raw samples to the filtered histories. Example: raw 10, 20, 30, 40 gives filtered
        /// 10, 15, 20, 30; the Math.Min caps the first passes at the samples available. Any
        /// exception ends the loop and is reported unless the driver is disposed or shutting down.
        /// </summary>
        private void ObservePressure()
        {
            logger.Debug("Start to observe active pressure");
            try
            {
                while (this.pollPressure)
                {
                    this.LoadCurrentPressure(out var currentPressure, out var currentPressureReservoir,
                        out var currentVacuumReservoir);
                    this.pressureHistoryRaw.Add(currentPressure.ToMillibar());
                    this.pressureReservoirHistoryRaw.Add(currentPressureReservoir.ToMillibar());
                    this.vacuumReservoirHistoryRaw.Add(currentVacuumReservoir.ToMillibar());
                    var pressureAvg = this.pressureHistoryRaw.GetLatestValues(Math.Min(ROLLING_AVG_COUNT,
                        this.pressureHistoryRaw.Count));
                    var pressureReservoirAvg = this.pressureReservoirHistoryRaw.GetLatestValues(Math.Min(
                        ROLLING_AVG_COUNT,
                        this.pressureReservoirHistoryRaw.Count));
                    var vacuumReservoirAvg = this.vacuumReservoirHistoryRaw.GetLatestValues(Math.Min(ROLLING_AVG_COUNT,
                        this.vacuumReservoirHistoryRaw.Count));
                    this.PressureHistory.Add(pressureAvg.Average());
                    this.PressureReservoirHistory.Add(pressureReservoirAvg.Average());
                    this.VacuumReservoirHistory.Add(vacuumReservoirAvg.Average());
                    Thread.Sleep(PRESSURE_READ_DELAY);
                }
            }
            catch (Exception ex)
            {
                if (this.disposed || this.shuttingDown)
                    return;
                logger.Warn("Could not update the pressure history", ex);
                this.asynchErrorReporter?.Invoke(ex);
            }

            logger.Debug("Stopped observing pressure");
        }

        #region message sending
        /// <summary>
        /// Boot is sent without waiting for a reply; any other boot command goes through
        /// SendReceive and its reply is discarded.
        /// </summary>
        private void Send(BootCommands command)
        {
            if (command == BootCommands.Boot)
                protocol.SendOnlySuspendRead((byte)command, new byte[0]);
            else
                SendReceive(command, new byte[0]);
        }

        /// <summary>
        /// Shutdown is sent without waiting for a reply; other commands use SendReceive and ignore
        /// the reply.
        /// </summary>
        private void Send(Commands command)
        {
            if (command == Commands.Shutdown)
                protocol.SendOnlySuspendRead((byte)command, new byte[0]);
            else
                SendReceive(command, new byte[0]);
        }

        /// <summary>
        /// Unlike the application-command overload, this one does not take pressureCommLock.
        /// </summary>
        private byte[] SendReceive(BootCommands command, byte[] payload)
        {
            return protocol.SendReceive((byte)command, payload, COMMUNICATION_TIMEOUT);
        }

        protected byte[] SendReceive(Commands command, byte[] payload)
        {
            lock (pressureCommLock)
                return protocol.SendReceive((byte)command, payload, COMMUNICATION_TIMEOUT);
        }

        private byte[] SendReceive(Commands command)
        {
            return SendReceive(command, new byte[0]);
        }
        #endregion

        /// <summary>
        /// Requires exactly one byte that names a FirmwareStatus value; for example [0x20] gives
        /// ApplicationRunning, while [0x30] or an empty reply throws ArgumentException.
        /// </summary>
        private FirmwareStatus GetFirmwareStatus(byte[] status)
        {
            if (status.Length != 1)
                throw new ArgumentException("Unexpected length of status block: " + status.Length);
            if (!Enum.IsDefined(typeof(FirmwareStatus), status[0]))
                throw new ArgumentException("Unknown firmware status '" + status[0] + "'");
            return (FirmwareStatus)status[0];
        }
        #endregion
        #region IDisposable Members
        ~ZalneVikDriver()
        {
            // With false, only the disposed flag is set; nothing managed is released from the
            // finalizer.
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls no-ops, and setting it first also silences errors
        /// from a polling loop that fails once the link closes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed) return;
            this.disposed = true;
            if (disposing)
            {
                this.Disconnect();
                if (this.protocol != null)
                    this.protocol.Dispose();
                this.cancellationTokenSource.Dispose();
            }
        }

        #endregion

        #region IPressureControllerDriver Members


        public void SetPressureStepPositive(Pressure p)
        {
            // None of the four step settings is checked here; ChangePressureGradually validates
            // them when a ramp starts.
            this.PressureStepPositive = p;
        }

        public void SetPressureStepNegative(Pressure p)
        {
            this.PressureStepNegative = p;
        }

        public void SetTimeStepPositive(Time t)
        {
            this.TimeStepPositive = t;
        }

        public void SetTimeStepNegative(Time t)
        {
            this.TimeStepNegative = t;
        }

        public void SetDoesChangePressureGradually(bool changeGradually)
        {
            this.DoesChangePressureGradually = changeGradually;
        }

        public void SetControlLoopConfig(float P, float I, float D)
        {
            // Three-term control settings are not supported; the four-value pressure and vacuum
            // overloads are used instead.
            throw new NotSupportedException();
        }

        public void GetControlLoopConfig(out float P, out float I, out float D)
        {
            throw new NotSupportedException();
        }

        public string GetVersionOfPressureController()
        {
            return VERSION_PRESSURE_CONTROLLER;
        }

        #endregion
    }
}
