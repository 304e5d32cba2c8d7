/*
 * Drives a pressure controller through the request methods of APIRequestFunctions, which this
 * driver creates and disposes. Connect reads the hardware and firmware versions, enables the flow
 * sensor and caches the supported pressure range and the reservoir ranges. Startup switches the
 * device to standard mode and starts a thread-pool loop that polls pressure, reservoir and flow
 * readings into histories until Disconnect clears pullPressure. ApplyPressure cancels any running
 * ramp and either sends the setpoint at once or steps towards it on a background task. The polling
 * loop, the ramp and direct callers share targetPressure, flowInPa and the cancellation source,
 * and device errors reach the host through the two callbacks passed to Startup.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Telvanex.Drivers.SollaNo.Model;
using Telvanex.Shared;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using log4net;

namespace Telvanex.Drivers.SollaNo
{
    /// <summary>
    /// Driver for the SollaNo
    /// </summary>
    public class SollaNoDriver : IPressureControllerDriver
    {
        internal const int ROLLING_AVG_COUNT = 3;
        /// <summary>
        /// Also used as the pause, in milliseconds, after switching the controller to standard
        /// mode.
        /// </summary>
        internal const int COMMUNICATION_TIMEOUT = 1000;
        internal const string FIRMWARE_GUID_FORMAT = "D";

        /// <summary>
        /// Enum that holds the different modes of the pressure controller firmware (EO_FirmwareStatus) where
        /// 0x1X stands for bootloader modes
        /// 0x2X stands for application modes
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

        private readonly object pressureCommLock; // Lock object to protect the communication with the controller
        protected ushort firmwareRevision;

        internal const string EXCEPTION_DRIVER_NAME = "SollaNo";
        internal const string VERSION_PRESSURE_CONTROLLER = "MFCS3";


        private readonly ILog logger;

        /// <summary>
        /// Base address of the controller's HTTP API, read when a driver is created.
        /// </summary>
        public static string ApiServerUrl { get; set; } = "http://169.254.100.134/";

        /// <summary>
        /// Read by ApplyPressure to choose between sending the setpoint at once and stepping
        /// towards it.
        /// </summary>
        public bool DoesChangePressureGradually { get; private set; }
        private APIRequestFunctions APIRequestFunctions { get; set; }
        public PressureControllerFeatures Features { get; private set; }
        public Range<Pressure> Range { get; private set; }
        /// <summary>
        /// These histories are null until Startup runs, and each start of polling replaces them
        /// with new, empty ones.
        /// </summary>
        public StreamDataAcquisitionFS PressureHistory { get; private set; }
        public StreamDataAcquisitionFS PressureReservoirHistory { get; private set; }
        public StreamDataAcquisitionFS VacuumReservoirHistory { get; private set; }
        public Range<float> PressureReservoirRange { get; private set; }
        public Range<float> VacuumReservoirRange { get; private set; }
        /// <summary>
        /// The ramp checks these step settings each time it starts: the positive steps must be
        /// above zero, the negative pressure step below zero, and both time steps above zero.
        /// </summary>
        public Pressure PressureStepPositive { get; private set; }
        public Pressure PressureStepNegative { get; private set; }
        public Time TimeStepPositive { get; private set; }
        public Time TimeStepNegative { get; private set; }

        private Action<Exception> asyncErrorReporter;
        private Action<Exception> displayStatusWarning;
        private const ushort PRESSURE_READ_DELAY = 96; // in milliseconds

        private bool disposed;
        /// <summary>
        /// Loop condition of ObservePressure; Disconnect clears it, so polling stops after the
        /// current iteration.
        /// </summary>
        private bool pullPressure;
        /// <summary>
        /// Set by Shutdown so that an exception raised while stopping ends polling without being
        /// reported.
        /// </summary>
        private bool shuttingDown;
        /// <summary>
        /// Last setpoint the API accepted, not a measured value; every ramp starts from it and
        /// moves it step by step.
        /// </summary>
        private Pressure targetPressure;
        private PressureReturnValueModel pressureReturnValue;
        private HardwareAndFirmwareVersionsModel hardwareAndFirmwareVersions;
        /// <summary>
        /// Flow value from the newest polled tuple; it keeps its last value while polls return no
        /// data.
        /// </summary>
        private double flowInPa;
        /// <summary>
        /// Reset by every successful poll; the tenth failed poll in a row makes polling fatal.
        /// </summary>
        private int consecutiveErrorCounter;


        /// <summary>
        /// Position in the controller's tuple stream; each poll advances it by the number of tuples
        /// it consumed.
        /// </summary>
        private int LastIdForPressurePulling = -1;
        /// <summary>
        /// Subsampling factor requested from the controller; LoadCurrentPressure raises it when the
        /// device reports lag.
        /// </summary>
        private uint Subsampling = 1;
        /// <summary>
        /// Replaced on every ApplyPressure, so only the newest ramp holds a token that has not been
        /// cancelled.
        /// </summary>
        private System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Largest number of tuples requested in one poll.
        /// </summary>
        private uint maxTuples = 300;
        /// <summary>
        /// Error type that raises a one-time display warning; after the first such error it is set
        /// to uint.MaxValue so it no longer matches.
        /// </summary>
        private uint errorFour = 4;

        /// <summary>
        /// The constructor only creates the logger and the request helper; no request is sent until
        /// Connect.
        /// </summary>
        public SollaNoDriver()
        {
            pressureCommLock = new object();

            logger = LogFactory.GetLogger(typeof(SollaNoDriver));
            APIRequestFunctions = new APIRequestFunctions();
        }

        private void SetPressureControllerToStandardMode()
        {
            logger.Debug("Setting pressure controller to standard mode");
            APIRequestFunctions.SetMode("standard");
            // Blocks the caller for COMMUNICATION_TIMEOUT ms after the mode change, before Startup
            // begins polling.
            System.Threading.Thread.Sleep(COMMUNICATION_TIMEOUT);
        }

        public void Connect()
        {
            // The versions are stored but not otherwise read in this class.
            hardwareAndFirmwareVersions = APIRequestFunctions.GetHardwareAndFirmwareVersions();


            // EnableFlowSensor only changes the setting while the device is idle; its result is
            // ignored and the FlowSensor feature is added either way.
            EnableFlowSensor();
            Features |= PressureControllerFeatures.FlowSensor;

            // Range must be set before any setpoint is sent, because SetPressure checks every
            // value against it.
            InitializePressureRange();
            InitializeReservoirRange();
        }

        /// <summary>
        /// Order matters: the mode change comes first, then polling starts and stores the callbacks
        /// that polling and ramps use to report errors.
        /// </summary>
        public void Startup(Action<Exception> asyncErrorReporter, Action<Exception> displayStatusWarning)
        {
            //Set device to standard mode, for setting different setpoints
            SetPressureControllerToStandardMode();

            //Start permanent pressure pulling
            StartPullingPressure(asyncErrorReporter, displayStatusWarning);
        }

        private void StartPullingPressure(Action<Exception> asyncErrorReporter, Action<Exception> displayStatusWarning)
        {
            logger.Debug("Start pulling pressure");
            shuttingDown = false;
            this.asyncErrorReporter = asyncErrorReporter;
            this.displayStatusWarning = displayStatusWarning;
            // Set before the work item is queued so that the loop's first check finds it true.
            pullPressure = true;

            // One history sample each PRESSURE_READ_DELAY ms, about 10.42 samples per second.
            const double samplingRate = 1000.0 / PRESSURE_READ_DELAY; 
            PressureHistory = new StreamDataAcquisitionFS(samplingRate, 200);
            PressureReservoirHistory = new StreamDataAcquisitionFS(samplingRate, 100);
            VacuumReservoirHistory = new StreamDataAcquisitionFS(samplingRate, 100);

            // Polling runs on a thread-pool thread; the caller returns right away.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => ObservePressure());
        }

        /// <summary>
        /// Polls, records one sample per history and sleeps PRESSURE_READ_DELAY ms, so each cycle
        /// takes at least 96 ms plus the request time. LoadCurrentPressure swallows single
        /// failures, so this catch mostly sees its FatalException.
        /// </summary>
        private void ObservePressure()
        {
            logger.Debug("Start to observe active pressure");

            try
            {
                while (pullPressure)
                {
                    LoadCurrentPressure(out var currentPressure, out var pressureReservoir, out var vacuumReservoir);
                    PressureHistory.Add(currentPressure.ToMillibar());
                    PressureReservoirHistory.Add(pressureReservoir.ToMillibar());
                    VacuumReservoirHistory.Add(vacuumReservoir.ToMillibar());
                    System.Threading.Thread.Sleep(PRESSURE_READ_DELAY);
                }
            }
            catch (Exception exception)
            {
                // ignore exceptions while disposing.
                if (disposed || shuttingDown)
                {
                    Disconnect();
                    return;
                }

                // Outside disposal or shutdown, the failure is logged and passed to the host, and
                // polling ends without being restarted.
                logger.Warn("Could not update the pressure history", exception);
                asyncErrorReporter?.Invoke(exception);
            }

            logger.Debug("Stopped observing pressure");
        }

        private void InitializePressureRange()
        {
            logger.Debug("Initializing pressure range");



            //get supported pressure range from controller
            var supportedPressureRange = APIRequestFunctions.GetSupportedPressureRange();
            // The controller reports minimum and maximum in millibar; these bounds become the
            // Range that SetPressure enforces.
            Range = new Range<Pressure>(Pressure.FromMillibar(supportedPressureRange.min), Pressure.FromMillibar(supportedPressureRange.max));
        }

        private void InitializeReservoirRange()
        {
            logger.Debug("Initializing reservoir range !");
            //get range from controller
            var configuredPressureAndVacuumReservoirrange = APIRequestFunctions.GetConfiguredReservoirRange();
            // Reservoir bounds stay plain floats in the controller's units rather than Pressure
            // values.
            PressureReservoirRange = new Range<float>(configuredPressureAndVacuumReservoirrange.rpmin,
                configuredPressureAndVacuumReservoirrange.rpmax);
            VacuumReservoirRange = new Range<float>(
                configuredPressureAndVacuumReservoirrange.rvmin,
                configuredPressureAndVacuumReservoirrange.rvmax);
            
        }

        /// <summary>
        /// Returns false and changes nothing unless the controller currently reports mode "idle",
        /// so it must be called before Startup or after Disconnect.
        /// </summary>
        public bool DisableFlowSensor()
        {
            if(APIRequestFunctions.GetMode().mode == "idle")
            {
                logger.Debug("Disabling flow sensor");
                FlowSensorConfigModel flowSensorConfigModel = new FlowSensorConfigModel();
                flowSensorConfigModel.enable = false;
                APIRequestFunctions.SetFlowSensorSettings(flowSensorConfigModel);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stops the polling loop and puts the device into idle mode; it does not cancel a running
        /// ramp.
        /// </summary>
        public void Disconnect()
        {
            pullPressure = false;
            APIRequestFunctions.SetMode("idle");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Set before Disconnect so that an exception thrown in the polling thread during
            // teardown takes the quiet exit path.
            disposed = true;
            if (disposing)
            {
                Disconnect();
                cancellationTokenSource.Dispose();
                this.APIRequestFunctions.Dispose();
            }
        }

        /// <summary>
        /// Like DisableFlowSensor, this only acts in idle mode and returns false otherwise.
        /// </summary>
        public bool EnableFlowSensor()
        {
            if (APIRequestFunctions.GetMode().mode == "idle")
            {
                logger.Debug("Enable flow sensor");
                FlowSensorConfigModel flowSensorConfigModel = new FlowSensorConfigModel();
                flowSensorConfigModel.enable = true;
                APIRequestFunctions.SetFlowSensorSettings(flowSensorConfigModel);
                return true;
            }
            else
            {
                return false;
            }
        }

        public int GetCalibration(string mode, int index)
        {
            throw new NotSupportedException();
        }

        public void GetControlLoopConfig(out float pPressure, out float iPressure, out float pVacuum, out float iVacuum)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The outputs start as new Pressure() values and keep them when a request fails before
        /// they are assigned.
        /// </summary>
        public void LoadCurrentPressure(out Pressure currentPressure, out Pressure currentPressureReservoir,
            out Pressure currentVacuumReservoir)
        {
            currentPressure = new Pressure();
            currentPressureReservoir = new Pressure();
            currentVacuumReservoir = new Pressure();

            try
            {
                // Requests up to maxTuples tuples after LastIdForPressurePulling at the current
                // Subsampling factor.
                pressureReturnValue = APIRequestFunctions.GetPressure(this.maxTuples, LastIdForPressurePulling, Subsampling);

                // The last tuple is taken as the current pressure, read in millibar.
                if (pressureReturnValue.data.Any())
                {
                    currentPressure = Pressure.FromMillibar(pressureReturnValue.data.Last().fp);
                }

                // The reported count is the number of tuples returned; the stream index moves past
                // them below.
                int numberOfTuplesToIgnore = (int)pressureReturnValue.count;

                //overflow vom subsampling handeling; a pull without new tuples keeps the rate
                if ((pressureReturnValue.lag > 0 || this.Subsampling > 1) && numberOfTuplesToIgnore > 0)
                {
                    // With subsampling, each returned tuple stands for Subsampling raw tuples.
                    numberOfTuplesToIgnore *= (int)Subsampling;
                    // Integer division gives the new factor. Example: count 100, Subsampling 1,
                    // lag 200 gives n = 100 and factor (100 + 200) / 100 = 3; the next poll with
                    // count 100 and lag 0 gives n = 300 and factor 300 / 300 = 1.
                    this.Subsampling = ((uint)(numberOfTuplesToIgnore + pressureReturnValue.lag) / (uint)(numberOfTuplesToIgnore));
                }

                // With count 0 the index and the factor both stay unchanged.
                LastIdForPressurePulling += numberOfTuplesToIgnore;

                // Reservoir values come from a separate request and are read in millibar.
                var reservoirPressure = APIRequestFunctions.GetResservoirPressure();

                currentPressureReservoir = Pressure.FromMillibar(reservoirPressure.rp);
                currentVacuumReservoir = Pressure.FromMillibar(reservoirPressure.rv);

                // Only the newest flow value is kept; the driver reads it as Pascal in
                // LoadFlowDifferentialPressure.
                var flow = pressureReturnValue.data.Select(x => x.flow);
                if (flow.Any())
                {
                    flowInPa = flow.Last();

                }
                

                // When the polled tuples report state 1, the driver fetches the last error; most
                // error types throw, which the catch below counts as a failed poll.
                if(pressureReturnValue.curState == 1)
                {
                    this.HandleErrorProperly(APIRequestFunctions.GetLastError());
                }

                // Reached only when nothing above threw, so any successful poll clears the run of
                // failures.
                consecutiveErrorCounter = 0;

                
            }
            catch (Exception e)
            {
                // Below ten failures in a row the exception is dropped and the caller gets
                // whatever outputs were already assigned.
                consecutiveErrorCounter++;

                // Bring the driver into fatal with 10 consecutive errors
                if (consecutiveErrorCounter > 9)
                {
                    logger.Error("There have been more than 10 consecutive errors");

                    // Stops polling and idles the device before the failure is raised to
                    // ObservePressure as fatal.
                    Disconnect();

                    throw new FatalException(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Maps the controller's numeric error type to an exception. Only type 4, a display error,
        /// does not throw: the first one calls displayStatusWarning and later ones return silently.
        /// </summary>
        private void HandleErrorProperly(ErrorModel error)
        {
            if (error.type == errorFour)
            {
                // Disarms the first branch, so the warning callback runs at most once per driver
                // instance.
                errorFour = uint.MaxValue;
                displayStatusWarning(new Exception("A display error occured, system may still be running ! " + error.msg));
                return;
            }

            // Types 0 to 3 and unknown types throw, and LoadCurrentPressure counts each throw as a
            // failed poll.
            switch (error.type)
            {
                case 0:
                    throw new Exception("A fatal system error occured ! " + error.msg);
                case 1:
                    throw new Exception("Liquid detected ! " + error.msg);
                case 2:
                    throw new Exception("A sensor calibration error occured ! " + error.msg);
                case 3:
                    throw new Exception("A general error occured ! " + error.msg);
                case 4:
                    //Display error
                    return;
                default:
                    throw new Exception("An unknown error occured ! " + error.msg);

            }
        }

        public void ApplyPressure(Pressure newPressure)
        {
            logger.Debug($"Starting to apply new pressure {newPressure}");

            // Cancels any ramp still running, so the newest request wins even while an older ramp
            // waits in Task.Delay.
            cancellationTokenSource.Cancel();
            cancellationTokenSource = new System.Threading.CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            if (DoesChangePressureGradually)
            {
                // The ramp runs unawaited; its failures reach the host only through
                // asyncErrorReporter.
                Task.Run(() => ChangePressureGradually(newPressure, token));
            }
            else
            {
                // Without ramping, range errors and API errors are thrown straight to the caller.
                SetPressure(newPressure);
            }
        }

        /// <summary>
        /// Steps from targetPressure towards newPressure in fixed increments. Example: from 0 to
        /// 100 mbar with step 30 it sets 30, 60 and 90, each followed by a wait; the remaining 10
        /// is not more than 30, so it then sets 100 directly.
        /// </summary>
        private async Task ChangePressureGradually(Pressure newPressure, System.Threading.CancellationToken cancellationToken)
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

                // Direction is taken from the last commanded setpoint, not from the measured
                // pressure.
                var differenceSign = Math.Sign(newPressure.ToMillibar() - targetPressure.ToMillibar());

                double stepSize = 0;
                int timeStep = 0;

                switch (differenceSign)
                {
                    case 1:
                        // positive difference
                        stepSize = PressureStepPositive.ToMillibar();
                        timeStep = (int)TimeStepPositive.ToMilliseconds();

                        break;
                    case -1:
                        // negative difference
                        stepSize = PressureStepNegative.ToMillibar();
                        timeStep = (int)TimeStepNegative.ToMilliseconds();

                        break;
                    default:
                        // no difference
                        return;
                }

                // Each pass moves targetPressure by one step, so the loop ends once the remaining
                // distance is at most one step.
                while (Math.Abs(targetPressure.ToMillibar() - newPressure.ToMillibar()) > Math.Abs(stepSize))
                {
                    // Checked before each step; a cancellation during the delay surfaces as
                    // TaskCanceledException instead.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    SetPressure(Pressure.FromMillibar(targetPressure.ToMillibar() + stepSize));

                    var stopWatch = Stopwatch.StartNew();
                    // Passing the token lets a new ApplyPressure or Shutdown interrupt the wait
                    // right away.
                    await Task.Delay(timeStep, cancellationToken);
                    stopWatch.Stop();
                    logger.Debug($"Waited for {stopWatch.ElapsedMilliseconds}ms after applying pressure {targetPressure}");
                }

                // Final exact setpoint, also reached when the start is already within one step of
                // the goal.
                SetPressure(newPressure);
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception e)
            {
                logger.Error(e);
                asyncErrorReporter?.Invoke(e);
            }
        }

        /// <summary>
        /// Range errors are thrown before the lock is taken, so a rejected value never changes
        /// targetPressure.
        /// </summary>
        private void SetPressure(Pressure p)
        {
            logger.Debug($"Setting pressure {p}");
            this.Range.EnsureIsWithinRange(p);

            float pressureInMillibar = (float)p.ToMillibar();
            // Serialises setpoint requests so that a ramp and a direct call cannot interleave
            // sending a value and recording it.
            lock (this.pressureCommLock)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                APIRequestFunctions.SetTargetPressure(pressureInMillibar);
                stopwatch.Stop();
                logger.Debug($"Set pressure {p} in {stopwatch.ElapsedMilliseconds}ms");

                // Updated only after the request returned without an exception.
                targetPressure = p;
            }
            
        }

        /// <summary>
        /// Queries the sensor setting on every call but returns the flow cached by the polling
        /// loop; temperature is always returned as a new Temperature().
        /// </summary>
        public bool LoadFlowDifferentialPressure(out Pressure differentialPressure, out Temperature temperature)
        {
            logger.Debug("Loading flow");

            temperature = new Temperature();
            if(APIRequestFunctions.GetFlowSensorSettings().enable)
            {
                differentialPressure = Pressure.FromPascal(flowInPa);
                return true;
            }
            else
            {
                differentialPressure = new Pressure();
                return false;
            }
        }

        public Guid ReadSerialNumber()
        {
            throw new NotSupportedException();
        }

        public void ReleasePressure()
        {
            logger.Debug("Releasing pressure (applying 0 millibars of pressure)");

            // Goes through ApplyPressure, so it cancels any running ramp and itself ramps to zero
            // when gradual mode is on.
            this.ApplyPressure(Pressure.FromMillibar(0));
        }

        /// <summary>
        /// Sends the three PID gains to the controller as a single model.
        /// </summary>
        public void SetControlLoopConfig(float P, float I, float D)
        {
            logger.Debug("Setting PID coefficients");
            PIDCoefficientsModel pIDCoefficients = new PIDCoefficientsModel(P,I,D);
            APIRequestFunctions.PostPIDCoefficients(pIDCoefficients);
        }

        public void SetControlLoopConfig(float pPressure, float iPressure, float pVacuum, float iVacuum)
        {
            throw new NotSupportedException();
        }

        public void SetPressureStepPositive(Pressure p)
        {
            PressureStepPositive = p;
        }

        public void SetPressureStepNegative(Pressure p)
        {
            PressureStepNegative = p;
        }

        public void SetTimeStepPositive(Time t)
        {
            TimeStepPositive = t;
        }

        public void SetTimeStepNegative(Time t)
        {
            TimeStepNegative = t;
        }

        public void SetDoesChangePressureGradually(bool changeGradually)
        {
            DoesChangePressureGradually = changeGradually;
        }

        public void Shutdown()
        {
            // Set before cancelling and disconnecting so that the polling thread ends without
            // reporting an error.
            shuttingDown = true;
            cancellationTokenSource.Cancel();
            Disconnect();
        }

        public void GetControlLoopConfig(out float P, out float I, out float D)
        {
            logger.Debug("Get PID coefficients");
            // Reads back the gains as kp, ki and kd.
            var pidCoefficients = APIRequestFunctions.GetPIDCoefficients();
            P = pidCoefficients.kp;
            I = pidCoefficients.ki;
            D = pidCoefficients.kd;
        }

        public string GetVersionOfPressureController()
        {
            // Returns the fixed constant without querying the device.
            return VERSION_PRESSURE_CONTROLLER;
        }
    }

    
}
