/*
 * Wraps a pressure controller driver plugin: it applies target pressures, republishes the driver's
 * range and history streams, and raises PressureChanged whenever the commanded pressure is stored.
 * A pressure correction shared under one lock is added to voxel pressures only while a print runs
 * and the correction is enabled, and the result is clamped to the controller range. In the
 * development flavor it writes the pressure to a timestamped CSV file at 10 Hz while mapping or
 * printing, and it can run tip-breathing cycles that go negative, then positive, then restore,
 * limited by three counters. Settings are merged from XML over the active configuration, pushed to
 * the driver and bound for later changes. Init must run before anything that touches the driver,
 * and ActiveConfiguration must be set by ConfigureDefaults or ConfigureDriver before the settings
 * are read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using log4net;

using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Settings;
using Telvanex.Base.Controls;

namespace Telvanex.Devices
{
    public class PressureController : INotifyPropertyChanged, IDisposable, IConfigurableDevice
    {
        private readonly ILog logger;
        private readonly ConsoleVM consoleVM;
        /// <summary>
        /// Null until Init picks a plugin; SetPressure and ReleasePressure tolerate null, while
        /// Features, GetFlow, LoadCurrentSettings and BindSettings dereference it.
        /// </summary>
        private IPressureControllerDriver driver;
        private readonly Action<Exception> asynchErrorReporter;
        private readonly Action<Exception> displayStatusWarning;
        /// <summary>
        /// Holds the last commanded pressure, not a measured reading; SetPressure and
        /// ReleasePressure assign it after sending the target to the driver.
        /// </summary>
        private Pressure currentPressure;
        private Pressure pressureCorrection;
        /// <summary>
        /// Guards isPressureCorrectionEnabled, pressureCorrection, pressureCorrectionClampWarned
        /// and isPrintInProgress, which are written by the setters and read by
        /// ApplyPressureCorrection.
        /// </summary>
        private readonly object correctionLock = new object();
        private bool isPressureCorrectionEnabled = true;
        /// <summary>
        /// One-shot flag so a clamped voxel is logged only once; SetPressureCorrection clears it.
        /// </summary>
        private bool pressureCorrectionClampWarned = false;
        private bool isPrintInProgress = false;
        private Environment environment;

        /// <summary>
        /// Invoked with the new count on every assignment of the per-print-list counter, including
        /// resets to zero.
        /// </summary>
        public Action<uint>? TipBreathingCallsPerPrintListCountChanged;

        public Pressure CurrentPressure
        {
            get
            {
                return currentPressure;
            }
            private set
            {
                // Every assignment raises PressureChanged, even when the value is unchanged.
                currentPressure = value;
                OnPressureChanged();
            }
        }

        public Pressure TargetPressure { get; private set; }

        public event EventHandler PressureChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler PressureCorrectionChanged;

        public bool IsPressureCorrectionEnabled
        {
            get
            {
                lock (correctionLock) { return isPressureCorrectionEnabled; }
            }
        }

        public Pressure PressureCorrection
        {
            get
            {
                lock (correctionLock) { return pressureCorrection; }
            }
        }

        public bool IsPrintInProgress
        {
            get
            {
                lock (correctionLock) { return isPrintInProgress; }
            }
        }

        /// <summary>
        /// Reads through ActiveConfiguration, so it fails until ConfigureDefaults or
        /// ConfigureDriver has set one.
        /// </summary>
        public QuantifiedValuePressure IdlePressure => ActiveConfiguration.IdlePressure;
        public Range<Pressure> PressureRange { get; private set; }
        public StreamDataAcquisitionFS PressureHistory { get; private set; }
        public StreamDataAcquisitionFS PressureReservoirHistory { get; private set; }
        public StreamDataAcquisitionFS VacuumReservoirHistory { get; private set; }
        public Range<float> PressureReservoirRange { get; private set; }
        public Range<float> VacuumReservoirRange { get; private set; }
        /// <summary>
        /// Dereferences driver, so it is only usable after Init.
        /// </summary>
        public PressureControllerFeatures Features => driver.Features;

		public SystemSettings SystemSettings { get; private set; }

		/// <summary>
		/// The cycle count is stored in SystemSettings, not in this instance.
		/// </summary>
		private uint ExecutedTipBreathingCycles
		{
			get => SystemSettings.ExecutedTipBreathingCycles;
			set => SystemSettings.ExecutedTipBreathingCycles = value;
		}

		public IPressureControllerSettings ActiveConfiguration { get; private set; }

        /// <summary>
        /// Both callbacks are required because they are handed to the driver at startup. The
        /// constructor only prepares the log folder and timer; the driver is chosen later in Init.
        /// </summary>
        public PressureController(Environment env, Action<Exception> asynchErrorReporter, Action<Exception> displayStatusWarning)
        {
            environment = env;
            SystemSettings = env.Settings.SystemSettings;
            consoleVM = env.ConsoleVM;
            this.asynchErrorReporter = asynchErrorReporter ?? throw new ArgumentNullException(nameof(asynchErrorReporter));
            this.displayStatusWarning = displayStatusWarning ?? throw new ArgumentNullException(nameof(displayStatusWarning));
            driver = null;
            // Registers a console command that is given this controller instance.
            consoleVM.TryRegister(new PressureControllerCommand(consoleVM, this));
            logger = LogFactory.GetLogger(typeof(PressureController));

			// The log folder sits under the export directory and is created here, so later file
			// creation only needs the file name.
			pressureLogFolderPath = environment.Settings.SystemSettings.BaseExportDirectory + "\\Pressure logs";
			if (!Directory.Exists(pressureLogFolderPath))
			{
				Directory.CreateDirectory(pressureLogFolderPath);
			}
			// Created stopped; AutoReset makes it tick every 100 ms until StopLogPressureTimer or
			// Dispose stops it.
			logPressureTimer = new System.Timers.Timer(100); // 10 Hz
			logPressureTimer.Elapsed += LogPressureTimer_Elapsed;
			logPressureTimer.AutoReset = true;
		}

        private readonly string pressureLogFileName = "PressureLog.csv";
        private readonly object pressureLogFileLock = new object();
        private readonly System.Timers.Timer logPressureTimer;
		/// <summary>
		/// Full path of the current log file, rebuilt by each InitializePressureLogFile call.
		/// </summary>
		private string pressureLogFileNameFluid;
		private readonly string pressureLogFolderPath;
		/// <summary>
		/// Null whenever logging is stopped; the timer callback skips writing in that case.
		/// </summary>
		private System.IO.StreamWriter pressureLogWriter;



        /// <summary>
        /// Builds the file name from the local time to the second plus PressureLog.csv. Two starts
        /// within the same second get the same name, and the existence check then keeps the header
        /// from being written twice. Errors are only logged.
        /// </summary>
        void InitializePressureLogFile()
        {
            try
            {
                pressureLogFileNameFluid = Path.Combine(pressureLogFolderPath, 
                    DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) 
                    + "_" + pressureLogFileName);

                lock (pressureLogFileLock)
                {
                    // Only write the header and create the file if it doesn't exist
                    if (!File.Exists(pressureLogFileNameFluid))
                    {
                        File.AppendAllText(pressureLogFileNameFluid, " Time [Unix], Pressure [mBar]\n");
                        logger.Info("Pressure log file initialized with header.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error initializing pressure log file", ex);
            }
        }

        private System.Threading.CancellationToken cancellationTokenForTimer;
        private System.Timers.Timer timer;
        /// <summary>
        /// Defaults of 5 consecutive and 15 per print file apply until SetVariablesForTipBreathing
        /// replaces them.
        /// </summary>
        private uint consecutiveTipBreathingThreshold = 5;
        private uint consecutiveTipBreathingCallsCount;
        private uint tipBreathingThresholdPerPrintfile = 15;
        private uint tipBreathingCallsPerPrintfileCount;
        /// <summary>
        /// uint.MaxValue means the per-print-list limit is only reached after that many cycles
        /// unless a smaller limit is set.
        /// </summary>
        private uint tipBreathingCallsPerPrintListThreshold = uint.MaxValue;
        private uint tipBreathingCallsPerPrintListCount;

        private uint TipBreathingCallsPerPrintListCount
        {
            get
            {
                return tipBreathingCallsPerPrintListCount;
            }

            set
            {
                tipBreathingCallsPerPrintListCount = value;
                TipBreathingCallsPerPrintListCountChanged?.Invoke(tipBreathingCallsPerPrintListCount);
            }
        }

        private Pressure pressureNegative;
        private Pressure pressurePositive;
        private TimeSpan negativePressureHoldTime;
        private TimeSpan positivePressureHoldTime;
        private Action eventToCallAfterThresholdIsPassed;

        /// <summary>
        /// Selects the driver, connects it and starts it, then copies its configuration. With
        /// several plugins, each whose version matches the instrument layout overwrites the
        /// previous choice, so the last match wins. A single plugin is used without a version
        /// check.
        /// </summary>
        public void Init()
        {
            IList<IPressureControllerDriver> plugins = DllLoader.LoadDrivers<IPressureControllerDriver>();
            if (plugins.Count > 1)
            {
                // The loop variable shadows the field, which is why the assignment below needs
                // this.driver.
                foreach (IPressureControllerDriver driver in plugins)
                {
                    if (driver.GetVersionOfPressureController() == InstrumentLayout.GetLayout().PressureControllerVersion)
                    {
                        this.driver = driver;
                    }
                }
            }
            else
            {
                driver = plugins[0];
            }

            // The range and history streams are read only after Connect and Startup have run.
            driver.Connect();
            driver.Startup(asynchErrorReporter, displayStatusWarning);
            ReadDeviceConfiguration();

			// The subscription is made only in the development flavor; Dispose unsubscribes under
			// the same test.
			if (environment.EnvironmentModel.Flavor == SoftwareFlavor.Development)
			{
				environment.MultiUsedFunctions.IsMappingOrPrintingInProgress += OnMappingOrPrintingInProgressChanged;
			}
		}

		/// <summary>
		/// Starting logging depends on the LogPressure setting and on the timer not already
		/// running, so repeated start notifications do not reopen the file. Stopping ignores the
		/// setting.
		/// </summary>
		private void OnMappingOrPrintingInProgressChanged(bool isInProgress)
		{
			if (isInProgress)
			{
				// Printing or mapping just started. If pressure logging is enabled, start the logging timer now.
				if (PressureControllerSettingsV1.LogPressure && !logPressureTimer.Enabled)
				{
					StartLogPressureTimer();
				}
			}
			else
			{
				// Printing or mapping ended, so stop logging regardless of the setting.
				if (logPressureTimer.Enabled)
				{
					StopLogPressureTimer();
				}
			}
		}

		/// <summary>
		/// The finally block reconnects and restarts even when Disconnect throws; that exception
		/// still propagates after the reconnect finishes.
		/// </summary>
		public void Reconnect()
        {
            try
            {
                driver.Disconnect();
            }
            finally
            {
                driver.Connect();
                driver.Startup(asynchErrorReporter, displayStatusWarning);
                ReadDeviceConfiguration();
            }
        }

        /// <summary>
        /// Copies the driver's range and history objects into this controller's properties. Only
        /// PressureRange raises PropertyChanged.
        /// </summary>
        private void ReadDeviceConfiguration()
        {
            PressureRange = driver.Range;
            PressureHistory = driver.PressureHistory;
            PressureReservoirHistory = driver.PressureReservoirHistory;
            VacuumReservoirHistory = driver.VacuumReservoirHistory;
            PressureReservoirRange = driver.PressureReservoirRange;
            VacuumReservoirRange = driver.VacuumReservoirRange;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PressureRange)));

            // The flow sensor is enabled only when the driver reports the feature; Dispose
            // disables it under the same test.
            if ((Features & PressureControllerFeatures.FlowSensor) == PressureControllerFeatures.FlowSensor)
            {
                driver.EnableFlowSensor();
            }
        }

        /// <summary>
        /// Runs on a timer thread. It logs the commanded pressure in millibar with two decimals in
        /// invariant culture, for example 250 mbar as 250.00, after the Unix time in milliseconds.
        /// </summary>
        private void LogPressureTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                long unixTimeMilliseconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                string pressure = CurrentPressure.ToMillibar().ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                string logEntry = $"{unixTimeMilliseconds},{ pressure}";

                lock (pressureLogFileLock)
                {
                    // The writer may already be null when a tick arrives after
                    // StopLogPressureTimer, so the write is skipped.
                    pressureLogWriter?.WriteLine(logEntry);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error writing to the pressure log file: " + pressureLogFileNameFluid, ex);
            }
        }


        /// <summary>
        /// Creates the file with its header, then opens an append writer with AutoFlush so each
        /// line reaches the file as it is written.
        /// </summary>
        public void StartLogPressureTimer()
        {
            InitializePressureLogFile();
            lock (pressureLogFileLock)
            {
                pressureLogWriter = new StreamWriter(pressureLogFileNameFluid, append: true) { AutoFlush = true };
            }



            logPressureTimer.Start();
            logger.Info("LogPressure timer started.");
        }

        public void StopLogPressureTimer()
        {
            // The timer is stopped before the writer is closed. The shared lock makes a tick that
            // is already writing finish before the writer is disposed.
            logPressureTimer.Stop();

            lock (pressureLogFileLock)
            {
                pressureLogWriter?.Dispose();
                pressureLogWriter = null;
            }

            logger.Info("LogPressure timer stopped.");
        }



        public void SetPressure(Pressure pressure)
        {
		    // The pressure is checked against the controller range before any state changes.
		    PressureRange.EnsureIsWithinRange(pressure);
            TargetPressure = pressure;

            // Without a driver there is nothing to actuate; only the target pressure is recorded.
            if (driver == null)
            {
                return;
            }

            driver.ApplyPressure(TargetPressure);
            // The driver is sent the target first; only then is CurrentPressure set, which raises
            // PressureChanged.
            CurrentPressure = TargetPressure;
        }

        /// <summary>
        /// Unlike SetPressure, this does no range check, and it updates CurrentPressure and raises
        /// PressureChanged even without a driver.
        /// </summary>
        public void ReleasePressure()
        {
            TargetPressure = IdlePressure.QuantifiedValue;
            driver?.ApplyPressure(TargetPressure);
            CurrentPressure = TargetPressure;
        }

        /// <summary>
        /// Sets whether the process is currently printing. The pressure correction is
        /// only added to voxel pressures while printing; other stage moves are unaffected.
        /// </summary>
        /// <param name="printing"><c>true</c> if the process is printing.</param>
        public void SetPrintInProgress(bool printing)
        {
            lock (correctionLock)
            {
                isPrintInProgress = printing;
            }
        }

        /// <summary>
        /// Clearing the warned flag lets the next clamped voxel be logged again. The log format
        /// prints a sign, for example +12.3 or -5, and 0 for zero. The event is raised after the
        /// lock is released.
        /// </summary>
        public void SetPressureCorrection(bool enabled, Pressure correction)
        {
            lock (correctionLock)
            {
                isPressureCorrectionEnabled = enabled;
                pressureCorrection = correction;
                pressureCorrectionClampWarned = false;
            }
            logger.Info(enabled
                ? $"Pressure correction enabled: {correction.ToMillibar():+0.#;-0.#;0} mbar is added to every voxel pressure while printing."
                : "Pressure correction disabled.");
            PressureCorrectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns only the differential pressure; the temperature is discarded. It throws when the
        /// driver lacks a flow sensor or reports it off.
        /// </summary>
        public Pressure GetFlow()
        {
			if ((Features & PressureControllerFeatures.FlowSensor) != PressureControllerFeatures.FlowSensor)
            {
                throw new InvalidOperationException("This pressure controller doesn't support measuring flows.");
            }

            if (!driver.LoadFlowDifferentialPressure(out var differentialPressure, out var temperature))
            {
                throw new InvalidOperationException("The flow sensor is turned off");
            }
            return differentialPressure;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Teardown order: stop the log timer, unsubscribe the development handler, disable the
        /// flow sensor, then shut down and dispose the driver, close the writer and dispose the
        /// timer.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {

                if (logPressureTimer != null)
                {
                    logPressureTimer.Stop();
                    logPressureTimer.Elapsed -= LogPressureTimer_Elapsed;
                }
				if (environment?.EnvironmentModel?.Flavor == SoftwareFlavor.Development)
				{
					if (environment?.MultiUsedFunctions != null)
					{
						environment.MultiUsedFunctions.IsMappingOrPrintingInProgress -= OnMappingOrPrintingInProgressChanged;
					}
				}
				if (driver != null)
                {
                    try
                    {
                        // Shutdown and Dispose sit in finally so they run even if disabling the
                        // flow sensor throws.
                        if ((Features & PressureControllerFeatures.FlowSensor) == PressureControllerFeatures.FlowSensor)
                        {
                            driver.DisableFlowSensor();
                        }
                    }
                    finally
                    {
                        driver.Shutdown();
                        driver.Dispose();
                    }
                }
                // Closed under the log lock so a timer tick cannot be mid-write.
                lock (pressureLogFileLock)
                {
                    pressureLogWriter?.Dispose();
                    pressureLogWriter = null;
                }
                logPressureTimer?.Dispose();
            }
        }

        protected void OnPressureChanged()
        {
            PressureChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the pressure to apply during printing: the planned voxel pressure
        /// plus the pressure correction, clamped to the controller range. When not
        /// printing or the correction is disabled, the planned pressure is returned unchanged.
        /// </summary>
        /// <param name="voxelPressure">The pressure as evaluated from the print plan.</param>
        /// <returns>The pressure to apply to the chamber.</returns>
        public Pressure ApplyPressureCorrection(Pressure voxelPressure)
        {
            // Both flags and the correction are read in one lock, so the decision uses a
            // consistent snapshot; the arithmetic runs outside the lock.
            bool applyCorrection;
            Pressure correction;
            lock (correctionLock)
            {
                applyCorrection = isPressureCorrectionEnabled && isPrintInProgress;
                correction = pressureCorrection;
            }
            if (!applyCorrection)
            {
                return voxelPressure;
            }

            // Example with range [-200, 320] mbar: voxel 300 plus correction +50 wants 350 and is
            // clamped to 320; voxel -180 plus -50 wants -230 and becomes -200.
            double wantedMillibar = voxelPressure.ToMillibar() + correction.ToMillibar();
            double minimumMillibar = PressureRange.Min.ToMillibar();
            double maximumMillibar = PressureRange.Max.ToMillibar();
            double correctedMillibar = Math.Min(Math.Max(wantedMillibar, minimumMillibar), maximumMillibar);
            // Exact comparison works because Min and Max return one of their inputs unchanged, so
            // only a clamped value differs.
            if (correctedMillibar != wantedMillibar)
            {
                bool warnedJustNow;
                lock (correctionLock)
                {
                    // Test-and-set inside the lock, so only one caller logs even when several
                    // clamp at once.
                    warnedJustNow = !pressureCorrectionClampWarned;
                    pressureCorrectionClampWarned = true;
                }
                if (warnedJustNow)
                {
                    logger.Warn($"Corrected voxel pressure {wantedMillibar:F0} mbar is outside the controller range [{minimumMillibar:F0}, {maximumMillibar:F0}] mbar and is limited to {correctedMillibar:F0} mbar. Further limited voxels are not logged until the correction is changed.");
                }
            }
            return Pressure.FromMillibar(correctedMillibar);
        }

        /// <summary>
        /// Fields the XML leaves null are taken from the current ActiveConfiguration, which must
        /// then be set. On any error ActiveConfiguration keeps its old value and the message goes
        /// to the log and the caller. Nothing is sent to the driver here; LoadCurrentSettings does
        /// that.
        /// </summary>
        public void ConfigureDriver(XmlNode node, Action<string> errorReporter)
        {
            try
            {
                var config = PressureControllerSettingsV1.Deserialize(node);

                config.PressureStepPositive ??= ActiveConfiguration.PressureStepPositive;
                config.PressureStepNegative ??= ActiveConfiguration.PressureStepNegative;
                config.TimeStepPositive ??= ActiveConfiguration.TimeStepPositive;
                config.TimeStepNegative ??= ActiveConfiguration.TimeStepNegative;
                config.IdlePressure ??= ActiveConfiguration.IdlePressure;
                config.DoesChangePressureGradually ??= ActiveConfiguration.DoesChangePressureGradually;

                ActiveConfiguration = config;
            }
            catch (Exception ex)
            {
                string message = $"Error during loading of PressureControllerSettingsV1.";
                logger.Error(message, ex);
                errorReporter.Invoke($"{message}" + $" Check the log file for more information.");
            }
        }

        /// <summary>
        /// Pushes the step and gradual-change settings to the driver; IdlePressure is not sent and
        /// is used only by ReleasePressure.
        /// </summary>
        public void LoadCurrentSettings()
        {
            driver.SetPressureStepPositive(ActiveConfiguration.PressureStepPositive.QuantifiedValue);
            driver.SetPressureStepNegative(ActiveConfiguration.PressureStepNegative.QuantifiedValue);
            driver.SetTimeStepPositive(ActiveConfiguration.TimeStepPositive.QuantifiedValue);
            driver.SetTimeStepNegative(ActiveConfiguration.TimeStepNegative.QuantifiedValue);
            driver.SetDoesChangePressureGradually(ActiveConfiguration.DoesChangePressureGradually.SelectedValue);
        }

        /// <summary>
        /// Later changes of the settings are sent to the controller as they are made.
        /// </summary>
        public void BindSettings()
        {
            // Handlers attach to the setting objects of the current ActiveConfiguration. A
            // configuration that ConfigureDriver puts in place later is not bound until this runs
            // again, and each call adds another handler.
            ActiveConfiguration.PressureStepPositive.SynchRequired += driver.SetPressureStepPositive;
            ActiveConfiguration.PressureStepNegative.SynchRequired += driver.SetPressureStepNegative;
            ActiveConfiguration.TimeStepPositive.SynchRequired += driver.SetTimeStepPositive;
            ActiveConfiguration.TimeStepNegative.SynchRequired += driver.SetTimeStepNegative;
            ActiveConfiguration.DoesChangePressureGradually.SynchRequired += driver.SetDoesChangePressureGradually;
        }

        internal void ConfigureDefaults()
        {
            // Both time steps share the same default and allowed range.
            ActiveConfiguration = new PressureControllerSettingsV1()
            {
                PressureStepPositive = new QuantifiedValuePressure(
                    "Pressure Step (Positive Slope)",
                    PressureControllerSettingsV1.DefaultPressureStepPositive,
                    PressureControllerSettingsV1.PressureStepRangePositive),
                PressureStepNegative = new QuantifiedValuePressure(
                    "Pressure Step (Negative Slope)",
                    PressureControllerSettingsV1.DefaultPressureStepNegative,
                    PressureControllerSettingsV1.PressureStepRangeNegative),
                TimeStepPositive = new QuantifiedValueTime(
                    "Time Step (Positive Slope)",
                    PressureControllerSettingsV1.DefaultTimeStep,
                    PressureControllerSettingsV1.TimeStepRange),
                TimeStepNegative = new QuantifiedValueTime(
                    "Time Step (Negative Slope)",
                    PressureControllerSettingsV1.DefaultTimeStep,
                    PressureControllerSettingsV1.TimeStepRange),
                IdlePressure = new QuantifiedValuePressure(
                    "Idle Pressure",
                    PressureControllerSettingsV1.DefaultIdlePressure,
                    PressureControllerSettingsV1.IdlePressureRange),
                DoesChangePressureGradually = new QuantifiedValueBool(
                    "Does Change Pressure Gradually",
                    PressureControllerSettingsV1.DefaultDoesChangePressureGradually)
            };
        }

        public void SetEventToCallAfterThresholdIsPassed(Action _eventToCallAfterThresholdIsPassed)
        {
            eventToCallAfterThresholdIsPassed = _eventToCallAfterThresholdIsPassed;
        }

        /// <summary>
        /// The timer is stopped when a breathing cycle starts and restarted when it completes
        /// normally. The token cuts short the hold waits.
        /// </summary>
        public void SetTipBreathingParameters(System.Threading.CancellationToken _cancellationTokenForTimer, System.Timers.Timer _timer)
        {
            cancellationTokenForTimer = _cancellationTokenForTimer;
            timer = _timer;
        }

        public void ResetConsecutiveCount()
        {
            consecutiveTipBreathingCallsCount = 0;
        }

        public void ResetConsecutiveCountPerPrintfile()
        {
            tipBreathingCallsPerPrintfileCount = 0;
        }

        public uint GetTipBreathingCallsPerPrintfileCount()
        {
            return tipBreathingCallsPerPrintfileCount;
        }

        /// <summary>
        /// Goes through the property so the print-list callback fires with zero.
        /// </summary>
        public void ResetConsecutiveCountPerPrinList()
        {
            TipBreathingCallsPerPrintListCount = 0;
        }

        /// <summary>
        /// maxPerProbeTipBreaths sets the per-print-file limit.
        /// </summary>
        public void SetVariablesForTipBreathing(Pressure pressureNegative,
            Pressure pressurePositive, TimeSpan negativePressureHoldTime,
            TimeSpan positivePressureHoldTime, uint maxConsecutiveTipBreaths, uint maxPerProbeTipBreaths, uint maxPerPrintListBreaths)
        {
            this.pressureNegative = pressureNegative;
            this.pressurePositive = pressurePositive;
            this.negativePressureHoldTime = negativePressureHoldTime;
            this.positivePressureHoldTime = positivePressureHoldTime;
            consecutiveTipBreathingThreshold = maxConsecutiveTipBreaths;
            tipBreathingThresholdPerPrintfile = maxPerProbeTipBreaths;
            tipBreathingCallsPerPrintListThreshold = maxPerPrintListBreaths;
        }

        public void PerformPressureChanges()
        {
			// HasFlag accepts any flavor that includes the Development flag.
			if (!environment.EnvironmentModel.Flavor.HasFlag(SoftwareFlavor.Development))
			{
				logger.Warn("Tip breathing was requested but is available in development mode only. Ignoring the request.");
				return;
			}
			timer?.Stop();

            logger.Info("Start performing pressure change");

            // Limits are checked before counting. With a consecutive limit of 5, five calls run
            // cycles and the sixth invokes the threshold action instead. In that case no counter
            // changes and the timer stays stopped.
            if (consecutiveTipBreathingCallsCount >= consecutiveTipBreathingThreshold || tipBreathingCallsPerPrintfileCount >= tipBreathingThresholdPerPrintfile || TipBreathingCallsPerPrintListCount >= tipBreathingCallsPerPrintListThreshold)
            {
                eventToCallAfterThresholdIsPassed();                
                return;
            }
            // All counters rise before the pressure changes, so a cancelled cycle still counts.
            consecutiveTipBreathingCallsCount++;
            tipBreathingCallsPerPrintfileCount++;
            TipBreathingCallsPerPrintListCount++;
            ExecutedTipBreathingCycles++;

            // Saved so the pressure can be restored after the positive hold.
            Pressure oldPressure = CurrentPressure;

            SetPressure(pressureNegative);
            // WaitOne returns true when the token is cancelled during the hold. The method then
            // returns without restoring the old pressure or restarting the timer.
            if (cancellationTokenForTimer.WaitHandle.WaitOne(negativePressureHoldTime))
            {
                return;
            }
            SetPressure(pressurePositive);
            if(cancellationTokenForTimer.WaitHandle.WaitOne(positivePressureHoldTime))
            {
                logger.Info($"2 Cancellation triggered: {cancellationTokenForTimer.IsCancellationRequested}");
                return;
            }
            SetPressure(oldPressure);
            timer?.Start();
            logger.Info("End performing pressure change");
        }
    }
}
