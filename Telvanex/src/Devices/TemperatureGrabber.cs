/*
 * Polls a runtime-loaded temperature controller driver on a background thread, publishing
 * temperature and power through GrabbedValues. Every two seconds, a timer appends the latest
 * temperature with a Unix timestamp to a background log. InitTemperatureController must run first:
 * it builds the log, reset event, driver and thread, then starts grabbing. StopGrabbing clears the
 * loop flag and waits for the loop's exit signal. The setpoint and control wrappers turn driver
 * exceptions into false or NaN.
 */
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using System;
using System.Threading;
using System.Timers;

namespace Telvanex.Devices
{
    public class TemperatureGrabber : IDisposable
    {
        private readonly log4net.ILog logger;

        // Declared as internal for use in unit tests.
        internal float MeasuredTemperatureCelsious { get; private set; }

        /// <summary>
        /// This thread is created once in InitTemperatureController. A Thread can only be started
        /// once, so StartGrabbing cannot restart it after StopGrabbing.
        /// </summary>
        private Thread GrabberThread;

        public bool IsTemperatureControllerInitialized = false;

        private ITemperatureController driver;
        /// <summary>
        /// GrabLoop sets this event when it exits, and StopGrabbing waits on it.
        /// </summary>
        private ManualResetEvent grabDataLoopReset;

        public event Action<float, float> GrabbedValues;

        public float TemperatureErrorTolerance { get; private set; }
        public float TemperatureSetpointCelsius { get; private set; }
        public readonly double AllowedMaxTemp = 45;
        public readonly double AllowedMinTemp = 20;
        private float measuredPercentageOfPower;
        private float temperatureMinSetpointCelsius = 20;
        private float temperatureMaxSetpointCelsius = 45;
        private System.Timers.Timer timer;
        private BackgroundLogger chamberTemperatureLog;
        private readonly Action<Exception> displayStatusWarning;
        /// <summary>
        /// This caches the last driver answer from IsControlModeActive() and selects the rule used
        /// in IsTemperatureOutsideOfScope.
        /// </summary>
        private bool isControlModeActive;

        public TemperatureGrabber(Action<Exception> displayStatusWarning)
        {
            logger = LogFactory.GetLogger(typeof(TemperatureGrabber));

            driver = null;
            this.displayStatusWarning = displayStatusWarning;
        }

        public void InitTemperatureController(ChamberSettings chamberSettings, SystemSettings systemSettings)
        {
            try
            {
                chamberTemperatureLog = new BackgroundLogger((systemSettings.BaseExportDirectory + "\\Background log"), "T_background_log.txt", 1, "ChamberLog", "Temperature [°C], Time [Unix]", 600000);

                TemperatureErrorTolerance = chamberSettings.TemperatureErrorTolerance;
                temperatureMinSetpointCelsius = (float)chamberSettings.TemperatureMinSetpoint.ToCelsius();
                temperatureMaxSetpointCelsius = (float)chamberSettings.TemperatureMaxSetpoint.ToCelsius();

                grabDataLoopReset = new ManualResetEvent(false);

                // Any failure from here on skips the remaining steps. The catch block then reports
                // it, and IsTemperatureControllerInitialized stays false.
                driver = DllLoader.LoadDriver<ITemperatureController>();

                // Try to connect to the temperature controller
                try { driver.Connect(chamberSettings.DeviceIPAddress); }
                catch { throw new Exception("Connection to the temperature controller was not established, " +
                      "check if the device is connected and if the correct chamber settings are present in the user settings file."); }

                // The thread must exist before StartGrabbing, which starts it.
                GrabberThread = new Thread(GrabLoop);
                chamberTemperatureLog.Open();
                StartGrabbing();

                // This reads back the device's current setpoint, which is NaN if the driver call
                // fails.
                TemperatureSetpointCelsius = GetTemperatureSetpoint();
                IsTemperatureControllerInitialized = true;
            }
            catch (Exception ex)
            { 
                displayStatusWarning(ex); 
                logger.Error(ex);
            }
        }

        public bool IsGrabActive { get; private set; }

        public void StartGrabbing()
        {
            // Resetting the event first makes StopGrabbing wait for the exit of this run, not a
            // stale signal.
            grabDataLoopReset.Reset();
            IsGrabActive = true;

            GrabberThread.Start();

            InitTimer();
        }

        public void StopGrabbing()
        {
            // If initialisation failed before grabbing started, this guard keeps Dispose from
            // touching the unset timer.
            if (IsGrabActive)
            {
                timer.Stop();
                
                IsGrabActive = false;

                // The loop checks the flag once per iteration, which is roughly 300 ms plus the
                // two driver calls. Waiting up to 3 s normally covers one iteration.
                if (!grabDataLoopReset.WaitOne(3000, false))
                    logger.Error("The grabbing thread did not stop in time");

                chamberTemperatureLog.Write();
            }
        }

        private void GrabLoop()
        {
            do
            {
                // Sleeping first means the first reading arrives about 300 ms after start. After
                // the flag is cleared, the loop still finishes one more reading.
                Thread.Sleep(300);

                try
                {
                    MeasuredTemperatureCelsious = driver.GetTemperature();
                    measuredPercentageOfPower = driver.GetPercentageOfUsedPower();
                    // Handlers run on the grabber thread, not the caller's.
                    GrabbedValues?.Invoke(MeasuredTemperatureCelsious, measuredPercentageOfPower);
                }
                catch(Exception)
                {
                    // NaN marks a failed read. The event still fires so subscribers see the gap,
                    // and the timer logs "NaN".
                    MeasuredTemperatureCelsious = float.NaN;
                    measuredPercentageOfPower = float.NaN;
                    GrabbedValues?.Invoke(float.NaN, float.NaN);
                }
            }
            while (IsGrabActive);

            grabDataLoopReset.Set();
        }

        public bool SetTemperatureSetpoint(float setpoint)
        {
            try
            {
                // The bounds are inclusive and come from chamber settings. For example, with
                // bounds of 20 and 45, a value of 45 is sent to the driver, while 45.1 returns
                // false without a driver call.
                if (setpoint >= temperatureMinSetpointCelsius &&
                    setpoint <= temperatureMaxSetpointCelsius)
                {
                    driver.SetTemperatureSetpoint(setpoint);
                    // The cached setpoint changes only after the driver call succeeds.
                    TemperatureSetpointCelsius = setpoint;

                    return true;
                }
                else return false;
            }
            catch { return false; }
        }

        public float GetTemperatureSetpoint()
        {
            try { return driver.GetTemperatureSetpoint(); }
            catch { return float.NaN; }
        }

        public bool TurnTemperatureControlOn()
        {
            try
            {
                driver.TurnTemperatureControlOn();
                return true;
            }
            catch { return false; }
        }

        public bool TurnTemperatureControlOff()
        {
            try
            {
                driver.TurnTemperatureControlOff();
                return true;
            }
            catch { return false; }
        }

        public bool IsControlModeActive()
        {
            try
            {
                isControlModeActive = driver.IsControlModeActive();
                return isControlModeActive;
            }
            catch (Exception) { isControlModeActive = false; return isControlModeActive; }
        }
        /// <summary>
        /// This uses the cached mode, so IsControlModeActive() should be called first. In control
        /// mode, with a setpoint of 37 and a tolerance of 0.5, 37.5 is in scope and 37.6 is out of
        /// scope. Otherwise the band is the allowed limits widened by the tolerance, so 19.5 or
        /// 45.5 is out of scope. A NaN reading counts as out of scope in control mode but in scope
        /// otherwise.
        /// </summary>
        public bool IsTemperatureOutsideOfScope(float tempCelsious)
        {
            if (isControlModeActive)
            {
                if (Math.Abs(tempCelsious - TemperatureSetpointCelsius) <= TemperatureErrorTolerance)
                    return false;
                else
                    return true;
            }
            else
            {
                if (tempCelsious <= AllowedMinTemp - TemperatureErrorTolerance ||
                tempCelsious >= AllowedMaxTemp + TemperatureErrorTolerance)
                    return true;
                else
                    return false;
            }
        }

        private void InitTimer()
        {
            // Elapsed runs on a thread-pool thread and reads the value last written by the grabber
            // thread.
            timer = new System.Timers.Timer(2000);
            //Trigger data logging every 2s
            timer.Interval = 2000;
            //Allow logging
            timer.Enabled = true;
            timer.AutoReset = true;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // F2 rounds to two decimals, so 23.456 is logged as "23.46, " followed by the Unix
            // seconds.
            chamberTemperatureLog.Append($"{string.Format("{0:F2}",MeasuredTemperatureCelsious)}, {DateTimeOffset.Now.ToUnixTimeSeconds()}");
        }

        public void Dispose()
        {
            // Grabbing stops before the timer and driver are released, so neither is used after
            // disposal.
            StopGrabbing();
            timer?.Dispose();
            ((IDisposable)driver)?.Dispose();
        }
    }
}
