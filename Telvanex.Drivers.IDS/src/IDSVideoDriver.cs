/*
 * Drives an IDS uEye camera through its native API. Connect opens the camera, Prepare sets up one
 * RGB image buffer and reads the sensor, exposure, frame rate and pixel clock limits, and
 * InitSettingHelpers builds one SettingChanger per adjustable setting. Public setters only record
 * target values; FetchNewImage applies them right before and after each capture, counts frames
 * until each change has settled, then syncs the settings object and completes any pending preset
 * result. The capture loop retries or waits on some driver result codes and lowers the pixel clock
 * after repeated transfer errors. The error counters are shared across calls and are cleared after
 * more than 100 successful captures.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using log4net;
using System.Linq;
using Telvanex.Shared;
using Telvanex.Shared.Data;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using static Telvanex.Drivers.uEye;

namespace Telvanex.Drivers
{
    /// <summary>
    /// Calls must come in order: Connect, then Activate, then repeated FetchNewImage, because
    /// Activate throws unless connected and FetchNewImage throws unless active; Deactivate,
    /// Disconnect or Dispose release the camera.
    /// </summary>
    public class IDSVideoDriver : IVideoDriver, IFrameRateReporter
    {
        #region Static

        /// <summary>
        /// Tells whether the native uEye library is present, as reported by uEye.NativeMethods,
        /// without needing a camera connection.
        /// </summary>
        public static bool IsVideoDriverInstalled => uEye.NativeMethods.IsDllInstalled;

        #endregion

        #region Fields
        /// <summary>
        /// Set to the sensor's full resolution in Prepare; the image buffer and ImageSettings are
        /// both sized from these values.
        /// </summary>
        private int width;
        private int height;
        /// <summary>
        /// Bytes per row: width times 3 for the Rgb24 format, so 1280 pixels give 3840.
        /// </summary>
        private int stride;

        private ImageSettings imageSettings;

        /// <summary>
        /// Id and address of the single image buffer that is_AllocImageMem allocates and
        /// is_SetImageMem makes active; each captured frame lands in pMemory, which FetchNewImage
        /// hands to the frame callback.
        /// </summary>
        private int memID = 0;
        private IntPtr pMemory = new IntPtr();

        /// <summary>
        /// Zero means not connected; IsConnected and Disconnect rely on this, so every failed or
        /// finished connection resets it to 0.
        /// </summary>
        private int cameraHandle = 0;

        private ILog logger;

        private PixelFormat pixelFormat;

        /// <summary>
        /// Filled in Prepare; its global shutter, master gain and color mode fields decide whether
        /// auto exposure, auto gain and color gains are touched at all.
        /// </summary>
        private SENSORINFO sensorInfo;

        /// <summary>
        /// Counters for the capture loop; each error limit (more than 9) is measured within the
        /// window that ends when successfulCaptures passes 100 and all four counters are cleared
        /// together.
        /// </summary>
        private uint successfulCaptures;
        /// <summary>
        /// Pixel clocks reported by the camera, with activePixelClockIndex pointing at the one in
        /// use; LowerPixelClock steps that index down by one.
        /// </summary>
        private uint[] supportedPixelClocks;
        private uint activePixelClockIndex;
        private uint transferErrors;
        private uint timeoutErrors;
        private uint freezeErrors;

        /// <summary>
        /// Set once the first entry of the pixel clock list is reached; from then on
        /// LowerPixelClock returns false at once, so the next transfer error limit makes
        /// FetchNewImage throw.
        /// </summary>
        private bool ignoreTransferErrors;

        private IDSVideoSettings settings;

        /// <summary>
        /// True only between StartLoadingPreset and EndLoadingPreset; while it is set, the gain and
        /// exposure setters clamp out-of-range values instead of validating them.
        /// </summary>
        private bool loadingPresets;

        private CameraInformation camInfo;

        internal const string ExceptionDriverName = "IDS Camera Driver";

        /// <summary>
        /// Result code for success; Check treats any other value as an error.
        /// </summary>
        private const int IDS_SUCCESS = 0;

        #endregion

        #region Constructor
        /// <summary>
        /// With null camera info, Connect initializes with handle 0 instead of a specific device
        /// id.
        /// </summary>
        public IDSVideoDriver() : this(null) { }

        const int IS_DEFAULT_GAMMA = 100;

        const int INITIAL_EXPOSURE_MS = 100;
        /// <summary>
        /// Exposure that auto mode had settled on when it was last switched off; DoSetAutoExposure
        /// reuses it as the starting exposure when auto is switched on again, if it is at most 100
        /// ms.
        /// </summary>
        Time? lastAutoExposure = null;

        // Set when raising the frame rate to compensate for the driver caching old ae images in later frames
        private int? allowedLag = null;

        /// <summary>
        /// Only stores its dependencies; no native call happens until Connect.
        /// </summary>
        internal IDSVideoDriver(CameraInformation camInfo)
        {
            this.logger = LogFactory.GetLogger(typeof(IDSVideoDriver));
            this.camInfo = camInfo;
        }
        #endregion

        #region Properties
        public double UmPerXPixel { get; private set; }
        public double UmPerYPixel { get; private set; }
        public string Id { get; private set; }

        public bool IsActive { get; private set; }
        public bool IsConnected => cameraHandle != 0;

        internal OnOff AutoExposure { get; private set; }
        internal OnOff AutoGain { get; private set; }
        internal OnOff GainBoost { get; private set; }

        internal Time Exposure { get; private set; }

        internal int Gain { get; private set; }

        /// <summary>
        /// ExposureRange is what setters validate against: it runs from the short range minimum to
        /// the long range maximum when the camera supports long exposure, and is just the short
        /// range otherwise.
        /// </summary>
        internal Range<Time> ExposureRange { get; private set; }
        internal Range<int> GainRange { get; private set; }
        internal Range<int> GammaRange { get; private set; }

        /// <summary>
        /// ShortExposureRange is served by normal frame-rate-bound exposure and ExtExposureRange by
        /// long exposure mode; DoSetExposure picks the mode by the range that contains the value.
        /// </summary>
        private Range<Time> ShortExposureRange { get; set; }
        private Range<Time> ExtExposureRange { get; set; }

        /// <summary>
        /// Frame rates in frames per second, derived by inverting the camera's frame time range;
        /// recomputed whenever the pixel clock is lowered.
        /// </summary>
        private Range<double> FrameRateRange { get; set; }

        #endregion

        /// <summary>
        /// Stores both callbacks in private fields; either may be null.
        /// </summary>
        public void SendDisplayStatusFunctions(Action<Exception> displayStatusError = null, Action<Exception> displayStatusWarning = null)
        {
            DisplayStatusError = displayStatusError;
            DisplayStatusWarning = displayStatusWarning;
        }

        #region Public Methods

        public void Connect()
        {
            // Module instance handle of this assembly, passed to is_InitCamera.
            IntPtr appInstance = Marshal.GetHINSTANCE(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0]);

            try
            {
                // With camera info, the device id is combined with the UseDeviceID flag so the
                // init call opens that device; without it the handle starts at 0. On success the
                // driver writes the real handle back through the ref argument.
                cameraHandle = (camInfo == null ? 0 : camInfo.DeviceID | (int)uEye.Defines.DeviceEnumeration.UseDeviceID);
                Check(NativeMethods.is_InitCamera(ref cameraHandle, appInstance));
            }
            catch
            {
                // Resetting to 0 keeps IsConnected false after a failed init, so Disconnect will
                // not try to exit a camera that never opened.
                cameraHandle = 0;
                throw;
            }
            try
            {
                // Steps after init run under a second guard: if the sensor queries, buffer setup
                // or helper creation fail, Disconnect closes the now open camera before the
                // exception propagates. InitSettingHelpers must follow Prepare because it takes
                // the changers' initial values from properties that Prepare sets.
                LogDeviceInfo();
                Prepare();
                InitSettingHelpers();
            }
            catch
            {
                // IsActive is still false here, so the Deactivate inside Disconnect skips the
                // setting changers even when they were never created.
                Disconnect();
                throw;
            }
        }

        public void Disconnect()
        {
            if (!IsConnected)
            {
                return;
            }

            // Deactivate runs first so that pending setting changes are cancelled and synced back
            // while the camera handle is still valid.
            Deactivate();
            NativeMethods.is_ExitCamera(cameraHandle);

            cameraHandle = 0;
        }

        /// <summary>
        /// Only sets the flag; capturing starts with the first FetchNewImage call.
        /// </summary>
        public void Activate()
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("IDS Camera Driver is not connected");
            }
            IsActive = true;
        }

        /// <summary>
        /// Each changer is cancelled with sync-back, so the settings object shows the last applied
        /// value rather than a target that never reached the camera.
        /// </summary>
        public void Deactivate()
        {
            if (IsActive)
            {
                for (int i = 0; i < settingChangers.Length; i++)
                {
                    settingChangers[i].Cancel(true);
                }
            }
            IsActive = false;
        }

        /// <inheritdoc />
        public ImageSettings GetImageSettings()
        {
            return imageSettings;
        }

        /// <summary>
        /// Flow: apply pending settings, capture one frame into pMemory with retries, apply again,
        /// advance every changer by one frame, then pass the buffer to onFrame.
        /// </summary>
        public void FetchNewImage(OnFrameDelegate onFrame)
        {
            if (!IsActive)
            {
                throw new InvalidOperationException("IDS Camera Driver is not active");
            }

            // When fetching the driver some settings changes that requested settings to be applied -> "lock" this change to this point in time
            ApplySettingChanges();

            int capResult;
            // The loop ends only by a break or an exception: success and any code not listed below
            // break at once, while the handled codes either retry or wait.
            while (true)
            {
                capResult = NativeMethods.is_FreezeVideo(cameraHandle, 1);

                //
                // This is kind of questionable here as it has no meaningful information about the driver and it happens quite often resulting in the capture loop beeing aborted prematurely.
                // In some cases this status info is differently detailed from the error known from NativeMethods.is_FreezeVideo resulting result.
                // In general FreezeVideo should trigger the capture.
                // We keep it here until we know for some reason why it can be necessary.
                //
                if (capResult != IDS_SUCCESS)
                {
                    // Logging only; the status reads here do not change the result the switch
                    // below acts on.
                    logger.Info($"is_FreezeVideo failed with {capResult}");
                    var camStatus = GetCameraStatus_CaptureError();
                    logger.Info($"is_CameraStatus (Last capture error):{camStatus}");
                    var camStatus_fifo = GetCameraStatus_FifoOverrun();
                    logger.Info($"is_CameraStatus (fifo overrun):{camStatus_fifo}");
                    LogDeviceInfo();
                }

                bool lowerPixelClock = false;
                switch (capResult)
                {
                    // Code 3 counts as a transfer problem only if the capture status holds an
                    // error. With an empty status, lowerPixelClock stays false and the code is not
                    // 122, so the loop breaks and Check(3) throws.
                    case 3:
                        if (GetCaptureStatus() != IDS_SUCCESS)
                        {
                            lowerPixelClock = true;
                        }
                        else
                        {
                            logger.Info("driver reported to load capture status but that one is unset");
                        }
                        break;
                    case -1:
                        // driver might report failures while the stream is ongoing -> just try again
                        freezeErrors = ++freezeErrors;
                        if (freezeErrors > 9)
                        {
                            // but give up at latest after 10 consecutive tries
                            Check(capResult);
                        }
                        // freezeErrors is cleared only by the 100-capture window, not by the next
                        // success, so the limit counts failures across calls; the first nine
                        // failures each wait 100 ms and retry, and the tenth is raised through
                        // Check.
                        Thread.Sleep(100);
                        continue;
                    case 178:
                        // resulting in the framerate being artificially low and the driver not updating captures
                        // Lowering pixel clock is the suggested workaround
                        lowerPixelClock = true;
                        break;
                }
                // After a transfer problem the loop always captures again. Only the tenth error in
                // the window calls LowerPixelClock, which resets both counters: nine 178 results
                // retry at once and the tenth lowers the clock one step. If no lower clock is
                // left, the DriverException ends the fetch.
                if (lowerPixelClock)
                {
                    logger.Info($"Lowering pixel clock. Current transferErrors,successfulCaptures: {transferErrors},{successfulCaptures}");
                    transferErrors = ++transferErrors;

                    if (transferErrors > 9)
                    {

                        if (!LowerPixelClock())
                        {
                            throw new DriverException("USB data transfer error at lowest speed",
                                                   ExceptionDriverName);
                        }
                        transferErrors = 0;
                        successfulCaptures = 0;
                    }
                }
                else
                {
                    // On code 122, while allowedLag is set, each hit sleeps up to 100 ms and
                    // shrinks it without counting a timeout. allowedLag 400 gives four 100 ms
                    // sleeps, leaving 300, 200 and 100, and the fourth clears it. After that, hits
                    // raise timeoutErrors, and more than 9 in the window ends the loop.
                    if (capResult == 122)
                    {
                        // can happen when try to respond faster then we can get
                        //
                        // give driver some time to clear its queue from delayed frames
                        // First time just ignore, apperantly after there is always some delay.   
                        // Moreover a handcoded delay at this point can lead to a situation when the driver is waiting for another call (although its not clear if waiting and loading are the same)
                        if (allowedLag != null)
                        {
                            logger.Info($"Delaying next FreezeVideo by {Math.Min(100, allowedLag.Value)}ms)");
                            Thread.Sleep(Math.Min(100, allowedLag.Value));

                            if (allowedLag <= 100)
                            {
                                allowedLag = null;
                            }
                            else
                            {
                                allowedLag -= 100;
                            }
                        }
                        else
                        {
                            logger.Info($"timeoutErrors: {timeoutErrors}");
                            timeoutErrors++;
                        }

                        if (timeoutErrors > 9)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Success and every other code leave the loop here; Check below turns any
                        // non-zero code into a DriverException.
                        break;
                    }
                }
            }
            // Only reached with 122 after the timeout limit, because every other way out of the
            // loop carries a different code.
            if (capResult == 122)
            {
                throw new DriverException($"Could not get image from camera (timeout)", ExceptionDriverName);
            }

            Check(capResult);

            // To be on the save side reapply from last possible moment.
            ApplySettingChanges();

            // True only when every changer is idle; that point marks the pending changes as
            // settled, which completes the pending SettingResult.
            if (UpdateSettingChanges())
            {
                ReportSettingsChanged();
            }

            try
            {
                // The frame rate is sampled before the callback, so GetCurrentFPS reflects the
                // driver's value at the time of this frame.
                CaptureFPS();
                
                // The callback gets the driver's image buffer itself, which the next capture
                // writes into again, so the callback has to finish with or copy the data before it
                // returns.
                onFrame(pMemory);
            }
            catch (Exception e)
            {
                logger.Error("An error occured while processing the image", e);
                throw;
            }
            finally
            {
                // Counted in finally, so a frame whose callback throws still counts toward the
                // 100-capture window that clears all error counters.
                successfulCaptures = ++successfulCaptures;
            
                if (successfulCaptures > 100)
                {
                    transferErrors = timeoutErrors = freezeErrors = successfulCaptures = 0;
                }
            }
        }

        private Action<Exception> DisplayStatusWarning;
        private Action<Exception> DisplayStatusError; 

        /// <inheritdoc />
        public ICameraSettings LoadConfiguration()
        {
            return settings;
        }
        #endregion

        #region Internal

        /// <summary>
        /// Returns an IAsyncResult that completes the next time all changers are idle after a
        /// capture, or when a later preset replaces it. The flag set by StartLoadingPreset is
        /// cleared in finally, so a failing LoadFromPreset does not leave the setters in clamping
        /// mode.
        /// </summary>
        internal IAsyncResult ApplyPreset(IDSVideoPreset idsPreset)
        {
            var result = StartLoadingPreset();

            try
            {
                settings.LoadFromPreset(idsPreset);
            }
            finally
            {
                EndLoadingPreset();
            }

            return result;
        }

        /// <summary>
        /// Queries the device info by device id rather than by handle, so it needs camInfo; without
        /// it nothing is logged. Check makes a failed query throw, and inside the capture loop that
        /// aborts the fetch.
        /// </summary>
        internal void LogDeviceInfo()
        {
            if (camInfo == null)
            {
                return;
            }
            UEYE_ETH_DEVICE_INFO deviceInfo = new UEYE_ETH_DEVICE_INFO();
            int structSize = Marshal.SizeOf(typeof(uEye.UEYE_ETH_DEVICE_INFO));
            Check(uEye.NativeMethods.is_DeviceInfo(camInfo.DeviceID | (int)uEye.Defines.DeviceEnumeration.UseDeviceID, (uint) uEye.Defines.DeviceInfoCmd.GetDeviceInfo, ref deviceInfo, (uint) structSize));
            logger.Info(deviceInfo.ToString());
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Last value stored by CaptureFPS; 0 until the first successful capture.
        /// </summary>
        public double GetCurrentFPS() => fps;
        double fps = 0.0;

        #region Dispose implementation
        /// <summary>
        /// Disconnect also cancels pending setting changes; the wait handle of the current
        /// SettingResult is released after it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disconnect();
                if (settingResult != null)
                {
                    settingResult.Dispose();
                }
            }
        }
        #endregion

        #region Private

        #region Settings refreshing

        /// <summary>
        /// IAsyncResult for preset loading whose wait handle is a ManualResetEvent, set once
        /// IsCompleted becomes true and never reset, so waiters that were released stay released.
        /// CompletedSynchronously is always false because completion depends on later captured
        /// frames.
        /// </summary>
        private class SettingResult : IAsyncResult, IDisposable
        {
            private bool isCompleted;
            private ManualResetEvent waitHandle;
            public SettingResult()
            {
                this.waitHandle = new ManualResetEvent(false);
            }

            public object AsyncState { get; set; }

            public WaitHandle AsyncWaitHandle
            {
                get
                {
                    return this.waitHandle;
                }
            }

            public bool CompletedSynchronously
            {
                get
                {
                    return false;
                }
            }

            public bool IsCompleted
            {
                get
                {
                    return this.isCompleted;
                }
                set
                {
                    this.isCompleted = value;
                    if (this.isCompleted)
                    {
                        this.waitHandle.Set();
                    }
                }
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    this.waitHandle.Dispose();
                }
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        private enum SettingKey
        {
            AutoExposure,
            Exposure,
            AutoGain,
            Gain,
            GainBoost,
            MirrorMode,
            Gamma,
        }

        /// <summary>
        /// State machine for one setting, used by the capture loop: SetTargetValue moves it to
        /// Prepared, Apply sends the value to the camera and moves it to Applied, NextFrame counts
        /// captured frames down to Idle, and Cancel rolls the target back to the applied value. The
        /// fields below are only touched under settingSync, so setter calls and the capture loop
        /// see a consistent state.
        /// </summary>
        private class SettingChanger<T> : ISettingChanger where T : struct
        {
            /// <summary>
            /// Number of captured frames after Apply before a change counts as settled; auto gain
            /// waits five frames instead of three.
            /// </summary>
            public const int BUSY_FRAMES = 3;
            public const int BUSY_FRAMES_AUTO_GAIN = 5;

            readonly Action<T> applySetting;
            readonly Action<T> syncCallback;
            readonly int expectedFrameCount;

            enum SetterState
            {
                Idle, Prepared, Applied, Completed,
            }

            #region Synchronized by settingSync
            SetterState state;

            T targetValue;

            T appliedValue;

            int remainingFrames;

            /// <summary>
            /// Set by Cancel; it makes the next Apply send the target even when it equals the
            /// applied value, and is cleared once a value is actually applied.
            /// </summary>
            bool cancelled;

            public bool IsRunning { get { return state != SetterState.Idle; } }
            #endregion

            readonly object settingSync = new object();
            /// <summary>
            /// Target and applied value count as equal when this comparer returns 0.
            /// </summary>
            readonly IComparer<T> comparer = Comparer<T>.Default;

            /// <summary>
            /// initialValue is taken as what the camera already has, so a first target equal to it
            /// is synced back without a camera call.
            /// </summary>
            public SettingChanger(Action<T> applySetting, Action<T> syncCallback, T initialValue, int expectedFrameCount = BUSY_FRAMES)
            {
                this.applySetting = applySetting;
                this.syncCallback = syncCallback;
                this.expectedFrameCount = expectedFrameCount;
                appliedValue = initialValue;
            }

            /// <summary>
            /// Overwrites any target not yet applied, so only the last value set before the next
            /// Apply reaches the camera. Even from Applied the state returns to Prepared, and the
            /// next Apply restarts the frame countdown.
            /// </summary>
            public void SetTargetValue(T value)
            {
                lock (settingSync)
                {
                    targetValue = value;
                    state = SetterState.Prepared;
                }
            }

            /// <summary>
            /// Does nothing unless a target is Prepared, so the two calls per frame in
            /// FetchNewImage apply each target only once.
            /// </summary>
            public void Apply()
            {
                lock (settingSync)
                {
                    if (state != SetterState.Prepared)
                    {
                        return;
                    }
                    // A change to the value already applied syncs the settings object at once and
                    // goes Idle without touching the camera or waiting for frames.
                    if (!cancelled && comparer.Compare(appliedValue, targetValue) == 0)
                    {
                        remainingFrames = 0;
                        syncCallback(appliedValue);
                        state = SetterState.Idle;
                        return;
                    }
                    remainingFrames = expectedFrameCount;
                    // If applySetting throws, the lock is released with the state still Prepared
                    // and appliedValue unchanged, so the next Apply tries the same target again.
                    applySetting(targetValue);
                    appliedValue = targetValue;
                    cancelled = false;

                    state = SetterState.Applied;
                }
            }

            /// <summary>
            /// Called once per captured frame. With BUSY_FRAMES 3 and the value applied before
            /// capture N, the counts after captures N, N+1 and N+2 are 2, 1 and 0, so the third
            /// call syncs and returns true. An idle changer also returns true, which lets
            /// UpdateSettingChanges combine the results.
            /// </summary>
            public bool NextFrame()
            {
                lock (settingSync)
                {
                    if (state == SetterState.Applied)
                    {
                        if (--remainingFrames <= 0)
                        {
                            syncCallback(appliedValue);
                            state = SetterState.Idle;
                        }
                    }
                    return state == SetterState.Idle;
                }
            }

            /// <summary>
            /// Cancel transition to the new value. Usually this should be the case when of no camera update will be send (It should be enough to call
            /// this function before the next frame arrives which then will sync back the values if <code>synchBack</code> is true). One might consider
            /// that the update might still arrive even so. Thats why the real value is synched back (asynchronous) once communication has been confirmed.
            /// The field will no be marked as updating in the mean time.
            /// </summary>
            /// <param name="synchBack">flag controlling if the gui control should be updated to the last known value of this field</param>
            public void Cancel(bool synchBack = false)
            {
                lock (settingSync)
                {
                    targetValue = appliedValue;
                    remainingFrames = 0;
                    cancelled = true;

                    // From Prepared, or from any state with synchBack, the applied value is synced
                    // and the changer goes Idle at once. From Applied without synchBack, the state
                    // stays Applied with zero frames left, so the next NextFrame drops to -1,
                    // syncs the applied value and goes Idle.
                    if (state == SetterState.Prepared)
                    {
                        syncCallback(appliedValue);
                        state = SetterState.Idle;
                    }
                    else if (synchBack)
                    {
                        syncCallback(appliedValue);
                        state = SetterState.Idle;
                    }
                }
            }
        }

        /// <summary>
        /// Non-generic view so the driver can keep changers of different value types in one array.
        /// </summary>
        private interface ISettingChanger
        {
            void Apply();

            bool NextFrame();

            void Cancel(bool synchBack = false);
        }

        SettingChanger<OnOff> autoExposureChanger;

        SettingChanger<Time> exposureChanger;

        SettingChanger<OnOff> autoGainChanger;

        SettingChanger<int> gainChanger;

        SettingChanger<OnOff> gainBoostChanger;

        SettingChanger<int> gammaChanger;

        /// <summary>
        /// Order is fixed in InitSettingHelpers, so ApplySettingChanges sends auto exposure before
        /// exposure and auto gain before gain.
        /// </summary>
        ISettingChanger[] settingChangers;

        /// <summary>
        /// Each changer pairs a DoSet method that talks to the camera with a callback that pushes
        /// the value into the settings object, which Prepare has loaded by then. Gamma starts from
        /// IS_DEFAULT_GAMMA because Prepare sets that gamma but keeps no gamma property.
        /// </summary>
        void InitSettingHelpers()
        {
            autoExposureChanger = new SettingChanger<OnOff>(
                DoSetAutoExposure,
                (OnOff onOff) =>
                {
                    settings.AutoExposure.SynchFromExtern(onOff);
                },
                this.AutoExposure);
            exposureChanger = new SettingChanger<Time>(
                DoSetExposure,
                (Time time) =>
                {
                    settings.ExposureTime.SynchFromExtern(time);
                },
                this.Exposure);

            autoGainChanger = new SettingChanger<OnOff>(
                DoSetAutoGain,
                (OnOff onOff) =>
                {
                    settings.AutoGain.SynchFromExtern(onOff);
                },
                this.AutoGain,
            SettingChanger<OnOff>.BUSY_FRAMES_AUTO_GAIN);
            gainChanger = new SettingChanger<int>(
                DoSetGain,
                (int gain) =>
                {
                    settings.Gain.SynchFromExtern(gain);
                },
                this.Gain);
            gainBoostChanger = new SettingChanger<OnOff>(
                DoSetGainBoost,
                (OnOff onOff) =>
                {
                    settings.GainBoost.SynchFromExtern(onOff);
                },
                this.GainBoost);
            gammaChanger = new SettingChanger<int>(
                DoSetGamma,
                (int gamma) =>
                {
                    settings.Gamma.SynchFromExtern(gamma);
                },
                IS_DEFAULT_GAMMA);

            settingChangers = new ISettingChanger[]
            {
                autoExposureChanger,
                exposureChanger,
                autoGainChanger,
                gainChanger,
                gainBoostChanger,
                gammaChanger
            };
        }
        #endregion

        /// <summary>
        /// Configures the newly opened camera and reads its limits; later steps depend on earlier
        /// ones as noted below, and any failing Check aborts Connect.
        /// </summary>
        private void Prepare()
        {
            // DEVICE INFORMATION

            CAMINFO camInfo = new CAMINFO();
            Check(NativeMethods.is_GetCameraInfo(cameraHandle, ref camInfo));

            logger.Debug("Connected to camera: ");
            logger.Debug(camInfo);
            Id = camInfo.SerNo;

            // The reset comes before every setting below, so it cannot overwrite them.
            SetDefaultValues();

            sensorInfo = new SENSORINFO();

            Check(NativeMethods.is_GetSensorInfo(cameraHandle, ref sensorInfo));

            logger.Debug("Sensor info:");
            logger.Debug(sensorInfo);

            //sensorInfo.wPixelSize is in 10x of a um, e.g. for the default camera is 260 => value / 100
            UmPerXPixel = UmPerYPixel = sensorInfo.wPixelSize / 100d;

            width = sensorInfo.nMaxWidth;
            height = sensorInfo.nMaxHeight;

            // RGB8 packed is paired with Rgb24 at 24 bits per pixel, which sizes the buffer
            // allocated below.
            Check(NativeMethods.is_SetColorMode(cameraHandle, (int)Defines.ColorModes.RGB8Packed));
            pixelFormat = PixelFormats.Rgb24;

            Check(NativeMethods.is_SetDisplayMode(cameraHandle, (int)Defines.DisplayMode.DIB));

            // Full-sensor buffer of width × height pixels at 24 bits each.
            Check(NativeMethods.is_AllocImageMem(cameraHandle, width, height, pixelFormat.BitsPerPixel, out pMemory, out memID));

            Check(NativeMethods.is_SetImageMem(cameraHandle, pMemory, memID));

            // FRAME RATE

            FrameRateRange = GetFrameRateRange();

            // Must follow the frame rate range because the short exposure maximum is derived from
            // its minimum, and DoSetExposure then needs the ranges to choose short or long mode.
            // The 100 ms start value is clamped into range first.
            LoadExposureRanges();
            this.DoSetExposure(ExposureRange.Coerce(Time.FromMilliseconds(INITIAL_EXPOSURE_MS)));
            // Read back from the camera rather than taken from the requested value.
            Exposure = GetExposure();

            // settings is still null here, so the DoSet methods skip their settings sync;
            // IDSVideoSettings.LoadFrom at the end picks up the resulting values.
            DoSetAutoExposure(OnOff.On);

            // Gain is kept on a 0 to 100 scale and starts at 0.
            GainRange = new Range<int>(0, 100);
            Gain = 0;

            SetColorGainsDefault();
            DoSetAutoGain(OnOff.Off);

            DoSetGainBoost(OnOff.Off);

            // Gamma may range from 1 to 1000, ten times the default of 100.
            GammaRange = new Range<int>(1, IS_DEFAULT_GAMMA * 10);
            DoSetGamma(IS_DEFAULT_GAMMA);

            logger.Debug("Loading pixel clocks");
            // LowerPixelClock depends on the list and the index loaded here.
            LoadSupportedPixelClocks();

            logger.Debug("Disabling triggers");
            Check(NativeMethods.is_SetExternalTrigger(cameraHandle, (int)Defines.SetTriggerMode.Off));

            // Rounds bits up to whole bytes: (24 + 7) / 8 = 3.
            int bytesPerPixel = (pixelFormat.BitsPerPixel + 7) / 8;
            stride = width * bytesPerPixel;
            imageSettings = new ImageSettings(width, height, width * bytesPerPixel, 96, 96, pixelFormat, null, true);

            logger.Debug("Bytes Per pixel: " + bytesPerPixel);
            logger.Debug("Stride: " + stride);

            // Reads the driver's current properties, so it must run after every value above is
            // set; the changers created next take their initial values from the same properties.
            this.settings = IDSVideoSettings.LoadFrom(this);

            // Fresh counters for each connection.
            this.successfulCaptures = 0;
            this.transferErrors = 0;
            this.timeoutErrors = 0;
            this.freezeErrors = 0;
        }

        /// <summary>
        /// Turning auto exposure on cancels any pending manual exposure so it is not applied on top
        /// of the automatic value; without sync-back, a change already applied finishes on the next
        /// frame.
        /// </summary>
        public void SetAutoExposure(OnOff mode)
        {
            if (mode == OnOff.On)
            {
                exposureChanger.Cancel();
            }
            autoExposureChanger.SetTargetValue(mode);
        }

        /// <summary>
        /// Runs from the auto exposure changer during Apply and directly from Prepare. It only acts
        /// on global shutter sensors; otherwise it warns and AutoExposure keeps its value.
        /// </summary>
        public void DoSetAutoExposure(OnOff b)
        {
            double setOn = 0, defaultVal = 0;
            if (sensorInfo.bGlobShutter)
            {
                if (b == OnOff.On)
                {
                    setOn = 1;
                    logger.Debug("Enabling auto exposure");
                    // Starting exposure for auto mode is the last auto value if one exists and is
                    // at most 100 ms, otherwise 100 ms, clamped to the range. With a last auto
                    // value of 40 ms and a manual 300 ms it is 40 ms; it is applied only when
                    // shorter than the current exposure, so a 20 ms manual exposure stays.
                    Time reloadExposure = lastAutoExposure.HasValue && lastAutoExposure.Value.ToMilliseconds() <= INITIAL_EXPOSURE_MS ? ExposureRange.Coerce(lastAutoExposure.Value) : ExposureRange.Coerce(Time.FromMilliseconds(INITIAL_EXPOSURE_MS));
                    if (reloadExposure.CompareTo(Exposure) < 0)
                    {
                        DoSetExposure(reloadExposure);
                    }
                    logger.Debug("Updating auto exposure to " + setOn);
                    Check(NativeMethods.is_SetAutoParameter(cameraHandle, (int)uEye.Defines.AutoParameter.SetEnableAutoShutter, ref setOn, ref defaultVal));
                }
                else
                {
                    setOn = 0;
                    logger.Debug("Disabling auto exposure");
                    // Read before auto is switched off, so it holds the value auto exposure
                    // settled on; it becomes lastAutoExposure and, unless a manual exposure change
                    // is running, the exposure shown in settings.
                    Time lastExposure = GetExposure();
                    lastAutoExposure = lastExposure;
                    logger.Debug("Updating auto exposure to " + setOn);
                    Check(NativeMethods.is_SetAutoParameter(cameraHandle, (int)uEye.Defines.AutoParameter.SetEnableAutoShutter, ref setOn, ref defaultVal));
                    // Ranges are reloaded after leaving auto mode, and the settings object is told
                    // to refresh its exposure range.
                    LoadExposureRanges();
                    if (settings != null)
                    {
                        if (!exposureChanger.IsRunning)
                        {
                            Exposure = lastExposure;
                            settings.ExposureTime.SynchFromExtern(Exposure);
                        }
                        settings.UpdateExposureRange();
                    }
                }
                AutoExposure = b;
            }
            else
            {
                logger.Warn("Auto exposure not supported");
            }
        }

        /// <summary>
        /// Same pattern as SetAutoExposure: switching auto gain on cancels a pending manual gain.
        /// </summary>
        public void SetAutoGain(OnOff mode)
        {
            if (mode == OnOff.On)
            {
                gainChanger.Cancel();
            }
            autoGainChanger.SetTargetValue(mode);
        }

        /// <summary>
        /// Only acts when the sensor has master gain; otherwise it logs and leaves AutoGain
        /// unchanged.
        /// </summary>
        private void DoSetAutoGain(OnOff b)
        {
            double setOn = 0, defaultVal = 0;
            if (sensorInfo.bMasterGain)
            {
                if (b == OnOff.On)
                {
                    setOn = 1;
                    logger.Debug("Enabling auto gain");
                    Check(NativeMethods.is_SetAutoParameter(cameraHandle, (int)uEye.Defines.AutoParameter.SetEnableAutoGain, ref setOn, ref defaultVal));
                }
                else
                {
                    setOn = 0;
                    logger.Debug("Disabling auto gain");
                    // The current hardware master gain is read before auto gain is switched off,
                    // so manual gain continues from the value auto gain had reached.
                    Gain = NativeMethods.is_SetHardwareGain(cameraHandle, (int)(Defines.HardwareGain.GetMaster), -1, -1, -1);
                    Check(NativeMethods.is_SetAutoParameter(cameraHandle, (int)uEye.Defines.AutoParameter.SetEnableAutoGain, ref setOn, ref defaultVal));
                    if (settings != null && !gainChanger.IsRunning)
                    {
                        settings.Gain.SynchFromExtern(Gain);
                    }
                }
                AutoGain = b;
            }
            else
            {
                logger.Debug("Auto gain not supported");
            }
        }

        internal void SetGainBoost(OnOff gainBoost)
        {
            gainBoostChanger.SetTargetValue(gainBoost);
        }

        private void DoSetGainBoost(OnOff gainBoost)
        {
            // Boost is set only when the support query returns 1; the OnOff value is passed to the
            // driver as its integer.
            if (NativeMethods.is_SetGainBoost(cameraHandle, (int)(Defines.GainBoost.GetSupported)) == 1)
            {
                logger.Debug("Gain boost " + gainBoost);
                Check(NativeMethods.is_SetGainBoost(cameraHandle, (int)gainBoost));
                GainBoost = gainBoost;
            }
            else
            {
                logger.Debug("Gain boost not supported");
            }
        }

        /// <summary>
        /// The float is truncated, so 42.9 becomes 42, and is then handled like the int overload.
        /// </summary>
        public void SetGain(float gain)
        {
            int iGain = (int)gain;

            // While a preset loads, an out-of-range gain is clamped, so 150 becomes 100 in the 0
            // to 100 range; otherwise EnsureIsWithinRange checks it.
            if (loadingPresets)
            {
                iGain = GainRange.Coerce(iGain);
            }
            else
            {
                GainRange.EnsureIsWithinRange(iGain);
            }
            gainChanger.SetTargetValue(iGain);
        }

        public void SetGain(int newGain)
        {
            if (loadingPresets)
            {
                newGain = GainRange.Coerce(newGain);
            }
            else
            {
                GainRange.EnsureIsWithinRange(newGain);
            }
            gainChanger.SetTargetValue(newGain);
        }

        /// <summary>
        /// Validated again when the changer applies it.
        /// </summary>
        private void DoSetGain(int newGain)
        {
            GainRange.EnsureIsWithinRange(newGain);
            logger.Debug("Set gain to" + newGain.ToString());
            Check(NativeMethods.is_SetHardwareGain(cameraHandle, newGain, -1, -1, -1));
        }

        /// <summary>
        /// Only stores the target; the camera receives it on the next FetchNewImage.
        /// </summary>
        public void SetGamma(int newGamma)
        {
            gammaChanger.SetTargetValue(newGamma);
        }

        private void DoSetGamma(int newGamma)
        {
            logger.Debug("Setting gama to " + newGamma);
            // Gamma is passed by reference together with its byte size, 4 for Int32.
            Check(NativeMethods.is_Gamma(cameraHandle, (uint)Defines.Gamma.Set, ref newGamma, Marshal.SizeOf(typeof(System.Int32))));
        }

        /// <summary>
        /// Same clamp-or-validate rule as gain, checked against the combined short and long range.
        /// </summary>
        public void SetExposureTime(Time newExposure)
        {
            if (loadingPresets)
            {
                newExposure = ExposureRange.Coerce(newExposure);
            }
            else
            {
                ExposureRange.EnsureIsWithinRange(newExposure);
            }
            exposureChanger.SetTargetValue(newExposure);
        }

        /// <summary>
        /// The setters only stage changes, so the returned Exposure is still the value applied
        /// before this call; the new one takes effect on the next FetchNewImage.
        /// </summary>
        public Time DisableAutoExposureAndSetExposure(Time newExposure)
        {
            SetAutoExposure(OnOff.Off);
            SetExposureTime(newExposure);

            return Exposure;            
        }

        public void SetExposureAndEnableAutoExposure(Time newExposure)
        {
            SetExposureTime(newExposure);
            SetAutoExposure(OnOff.On);            
        }

        /// <summary>
        /// With a frame rate range starting at 2 fps, the short maximum is floor(1000 / 2) = 500
        /// ms; with long exposure support, the overall range runs from the short minimum to the
        /// long maximum.
        /// </summary>
        private void LoadExposureRanges()
        {
            Range<Time> coarseRange = GetExposureRange();

            ShortExposureRange = new Range<Time>(coarseRange.Min, Time.FromMilliseconds(Math.Floor(1000 / FrameRateRange.Min)));

            Range<Time> extRange;
            if (TryGetExtExposureRange(out extRange))
            {
                ExtExposureRange = extRange;

                Time min = ShortExposureRange.Min;
                ExposureRange = new Range<Time>(min, ExtExposureRange.Max);
            }
            else
            {
                ExposureRange = ShortExposureRange;
            }
        }

        private Range<Time> GetExposureRange()
        {
            // Size 8 is the byte size of the double each query fills; the values are in
            // milliseconds.
            double min = 10, max = 1000;
            var size = 8;


            Check(NativeMethods.is_Exposure(cameraHandle, (int)Defines.Exposure.CommandGetExposureRange_Min, ref min, size));
            Check(NativeMethods.is_Exposure(cameraHandle, (int)Defines.Exposure.CommandGetExposureRange_Max, ref max, size));

            return new Range<Time>(Time.FromMilliseconds(min), Time.FromMilliseconds(max));
        }

        private Time GetExposure()
        {
            var size = 8;
            double exposureMS = 0d;

            Check(
                NativeMethods.is_Exposure(
                    cameraHandle, 
                    (int)Defines.Exposure.CommandGetExposure, 
                    ref exposureMS, 
                    size
                )
            );

            return Time.FromMilliseconds(exposureMS);
        }

        /// <summary>
        /// Long exposure counts as supported when the LongExposureRange bit is set in the
        /// capability mask.
        /// </summary>
        private bool TryGetExtExposureRange(out Range<Time> extRange)
        {
            int caps = 0;
            Check(NativeMethods.is_Exposure(cameraHandle, (int)Defines.Exposure.CommandGetCaps, ref caps, sizeof(int)));
            if ((caps & (int)Defines.ExposureCaps.LongExposureRange) > 0)
            {
                extRange = GetExtExposureRange();
                return true;
            }

            extRange = default(Range<Time>);
            return false;
        }

        private Range<Time> GetExtExposureRange()
        {
            var size = 8;
            double base_min = 0, step_max = 0;
            Check(NativeMethods.is_Exposure(cameraHandle, (int)Defines.Exposure.CommandGetExtendedExposureRange_BaseMin, ref base_min, size));
            Check(NativeMethods.is_Exposure(cameraHandle, (int)Defines.Exposure.CommandGetExtendedExposureRange_StepMax, ref step_max, size));

            // LoadExposureRanges uses only the maximum; the overall minimum comes from the short
            // range.
            return new Range<Time>(Time.FromMilliseconds(base_min), Time.FromMilliseconds(step_max));
        }

        /// <summary>
        /// Reads the current long exposure state first and writes only when it differs, so repeated
        /// exposures in the same mode skip the set call.
        /// </summary>
        private void SetLongExposure(bool enable)
        {
            var size = 4;
            int enableRequested = enable ? 1 : 0;
            int isLongExposureEnabled = 0;
            Check(NativeMethods.is_Exposure(cameraHandle, (int)Defines.Exposure.CommandGetLongExposureEnable, ref isLongExposureEnabled, size));

            if (enableRequested == isLongExposureEnabled)
            {
                return;
            }
            Check(NativeMethods.is_Exposure(cameraHandle, (int)Defines.Exposure.CommandSetLongExposureEnable, ref enableRequested, size));
        }

        /// <summary>
        /// The short range is checked first, so a value in both ranges uses normal mode; a value in
        /// neither throws ArgumentOutOfRangeException.
        /// </summary>
        private void DoSetExposure(Time newExposure)
        {
            var size = sizeof(double);

            if (ShortExposureRange.IsWithinRange(newExposure))
            {
                // Save current frame rate
                double currentFrameRate;
                Check(NativeMethods.is_GetFramesPerSecond(cameraHandle, out currentFrameRate));

                // disable long exposure
                this.SetLongExposure(false);
       
                var newValue = newExposure.ToMilliseconds();
                // The frame rate is chosen so one frame lasts about 1/0.9 of the exposure, clamped
                // to the supported rates; 100 ms gives 1 / 0.09 ≈ 11.1 fps.
                double requestedFrameRate = FrameRateRange.Coerce(1 / (0.9 * newExposure.ToSeconds()));
                double setFrameRate;
                Check(NativeMethods.is_SetFrameRate(cameraHandle, requestedFrameRate, out setFrameRate));
                logger.Debug("Setting frame rate to " + setFrameRate + ". Driver reported back " + requestedFrameRate);
                logger.Debug("Setting exposure to " + newValue + "ms");
                Check(
                    NativeMethods.is_Exposure(
                        cameraHandle, 
                        (int)Defines.Exposure.CommandSet, 
                        ref newValue,
                        size
                    )
                );
                this.Exposure = Time.FromMilliseconds(newValue);

                // allow driver to load all frames
                // conservative estimate
                if (currentFrameRate < setFrameRate)
                {
                    int delay = 0;
                    if (currentFrameRate > 0)
                    {
                        delay = (int)Math.Ceiling(1.0 / currentFrameRate * 1000);
                    }
                    allowedLag = 2 * delay;
                }
            }
            else if (ExtExposureRange.IsWithinRange(newExposure))
            {
                // Long mode leaves the frame rate as it is and does not set allowedLag.
                this.SetLongExposure(true);

                var newValue = newExposure.ToMilliseconds();

                // slow framerate increase/decrease -> just the numbers
                logger.Debug("Setting long exposure to " + newValue + "ms");
                Check(
                    NativeMethods.is_Exposure(
                        cameraHandle,
                        (int)Defines.Exposure.CommandSet,
                        ref newValue,
                        size
                    )
                );
                this.Exposure = Time.FromMilliseconds(newValue);
            }
            else
            {
                throw new ArgumentOutOfRangeException("newExposure");
            }
        }

        /// <summary>
        /// Frame times are inverted into rates, so the longest frame time gives the lowest rate;
        /// times of 0.02 to 0.5 give 2 to 50 fps.
        /// </summary>
        private Range<double> GetFrameRateRange()
        {
            double min = 10d, max = 50, interval = 1;

            Check(NativeMethods.is_GetFrameTimeRange(cameraHandle, ref min, ref max, ref interval));

            return new Range<double>(1 / max, 1 / min);
        }

        /// <summary>
        /// Only for color sensors, whose color mode is not 1: reads the red, green and blue
        /// defaults and writes all three back in one call.
        /// </summary>
        private void SetColorGainsDefault()
        {
            if (sensorInfo.nColorMode != 1)
            {
                int enable = -1;
                int defaultRed = NativeMethods.is_SetHardwareGain(cameraHandle, (int)Defines.HardwareGain.GetRedPercentDefault, -1, -1, -1);
                int defaultGreen = NativeMethods.is_SetHardwareGain(cameraHandle, (int)Defines.HardwareGain.GetGreenPercentDefault, -1, -1, -1);
                int defaultBlue = NativeMethods.is_SetHardwareGain(cameraHandle, (int)Defines.HardwareGain.GetBluePercentDefault, -1, -1, -1);

                logger.Debug("Set default color gains");
                Check(NativeMethods.is_SetHardwareGain(cameraHandle, enable, defaultRed, defaultGreen, defaultBlue));
                logger.Debug("Red/Green/Blue gain values set to camera default: " + defaultRed + "/" + defaultGreen + "/" + defaultBlue);
            }
            else
            {
                logger.Debug("Camera is monochrome, color gains not adjusted.");
            }
        }

        private void SetDefaultValues()
        {
            logger.Debug("Set default paramaters (resolution, speed, color gains)");
            Check(NativeMethods.is_ResetToDefault(cameraHandle));
        }

        /// <summary>
        /// Reads the count, then a list of that many 4-byte entries, then the current clock; the
        /// current clock must appear in the list, otherwise a DriverException is thrown.
        /// </summary>
        private void LoadSupportedPixelClocks()
        {
            uint count;
            Check(NativeMethods.is_PixelClock(cameraHandle, (uint)Defines.PixelClock.GetNumber, out count, 4));

            logger.Debug("The camera supports " + count + " pixel clocks");

            supportedPixelClocks = new uint[count];
            Check(NativeMethods.is_PixelClock(cameraHandle, (uint)Defines.PixelClock.GetList, supportedPixelClocks, (uint)(supportedPixelClocks.Length * 4)));

            // only found a getter for current clock via PixelClock.Get while RANGE might also be possible
            uint currentPixelClock;

            Check(NativeMethods.is_PixelClock(cameraHandle, (uint)Defines.PixelClock.Get, out currentPixelClock, 4));
            for (uint c = 0; c < supportedPixelClocks.Length; c++)
            {
                if (supportedPixelClocks[c] == currentPixelClock)
                {
                    this.activePixelClockIndex = c;
                    return;
                }
            }

            throw new DriverException("Reported pixel size (" + currentPixelClock + ") is not in list of supported ones",
                ExceptionDriverName);
        }


        private bool LowerPixelClock()
        {
            if (ignoreTransferErrors)
            {
                return false;
            }

            if (activePixelClockIndex == 0)
            {
                logger.Warn("Cannot lower pixel clock any further. Ignoring further transfer errors.");
                ignoreTransferErrors = true;
                return false;
            }

            logger.Info(
                $"{transferErrors} transfer errors amongst {successfulCaptures} successful captures. Lowering pixel clock...");

            // The index is decremented first, so the clock set is the list entry just before the
            // current one; the frame rate range is refreshed afterwards because it depends on the
            // clock.
            uint requestedClock = supportedPixelClocks[--activePixelClockIndex];
            Check(NativeMethods.is_PixelClockSet(cameraHandle, (uint)Defines.PixelClock.Set, ref requestedClock, 4));

            logger.Info("Lowered pixel clock to " + requestedClock + " MHz");

            FrameRateRange = GetFrameRateRange();

            return true;
        }
        #region Helpers
        /// <summary>
        /// Any non-zero code throws a DriverException. The message carries the driver's last error
        /// text when is_GetError succeeds, prefixed with that error's code when it differs from the
        /// checked one, so checking 3 while the last error is 5 reads "(5) text".
        /// </summary>
        private void Check(int uEyeError)
        {
            if (uEyeError != IDS_SUCCESS)
            {
                string erroString = string.Empty;
                int last = 0;
                IntPtr ptr = IntPtr.Zero;
                if (NativeMethods.is_GetError(cameraHandle, ref last, ref ptr) == IDS_SUCCESS)
                {
                    erroString = Marshal.PtrToStringAnsi(ptr);

                    if (uEyeError != last)
                    {
                        erroString = "(" + last + ") " + erroString;
                    }
                }

                throw new DriverException($"The uEye camera reported an error ({uEyeError}) {erroString}",
                    ExceptionDriverName);
            }
        }

        /// <summary>
        /// Casts the status to int; FetchNewImage uses it only for logging.
        /// </summary>
        private int GetCameraStatus_CaptureError()
        {
            return (int)NativeMethods.is_CameraStatus(cameraHandle, (int)UEYE_CAMERA_STATUS_ID.CaptureError, (uint)UEYE_CAMERA_STATUS.Following);
        }

        private int GetCameraStatus_FifoOverrun()
        {
            return (int)NativeMethods.is_CameraStatus(cameraHandle, ((int)UEYE_CAMERA_STATUS_ID.FifoOverrun), (uint)UEYE_CAMERA_STATUS.Following);
        }

        // Returns the last occured error code (can also be an internal warning).
        // In case multiple errors occured only the first one is returned.
        // The status is reset in case resetAfterRead = true.
        private int GetCaptureStatus(bool resetAfterRead = true)
        {
            UEYE_CAPTURE_STATUS_INFO captureStatus = new UEYE_CAPTURE_STATUS_INFO();
            Check(NativeMethods.is_CaptureStatus(cameraHandle, (uint)Defines.CaptureStatusCmd.Get, ref captureStatus, (uint)Marshal.SizeOf(captureStatus)));

            if (resetAfterRead)
            {
                UEYE_CAPTURE_STATUS_INFO resetStatus = new UEYE_CAPTURE_STATUS_INFO();
                Check(NativeMethods.is_CaptureStatus(cameraHandle, (uint)Defines.CaptureStatusCmd.Reset, ref resetStatus, (uint)Marshal.SizeOf(resetStatus)));
            }

            // Returns the index of the first non-zero detail counter, not a count, so details
            // where only entry 7 is non-zero return 7. If the total is non-zero but no detail
            // counter is, FindIndex gives -1.
            int errorCode;
            switch (captureStatus.dwCapStatusCnt_Total)
            {
                case 0:
                    return IDS_SUCCESS;
                case 1:
                    errorCode = Array.FindIndex(captureStatus.adwCapStatusCnt_Detail, c => c != 0);
                    logger.Warn("Capture status reported:" + errorCode);
                    return errorCode;
                default:
                    logger.Warn("Capture status containing multiple errors:");
                    for (int i = 0; i < captureStatus.adwCapStatusCnt_Detail.Length; i++)
                    {
                        if (captureStatus.adwCapStatusCnt_Detail[i] != 0)
                        {
                            logger.Warn($"Capture error: {i} ({captureStatus.adwCapStatusCnt_Detail[i]})");
                        }
                    }
                    return Array.FindIndex(captureStatus.adwCapStatusCnt_Detail, c => c != 0);
            }
        }
        #endregion

        #region Setting Result pattern

        SettingResult settingResult;

        /// <summary>
        /// Flags preset loading and installs a new result atomically; an older result that is still
        /// pending is completed so its waiters are not left blocked.
        /// </summary>
        private SettingResult StartLoadingPreset()
        {
            loadingPresets = true;
            SettingResult newSettingResult = new SettingResult();
            SettingResult oldSettingResult = Interlocked.Exchange<SettingResult>(ref settingResult, newSettingResult);
            if (oldSettingResult != null)
            {
                oldSettingResult.IsCompleted = true;
            }
            return newSettingResult;
        }

        private void EndLoadingPreset()
        {
            loadingPresets = false;
        }

        /// <summary>
        /// Called twice per FetchNewImage; changers that are not Prepared return at once.
        /// </summary>
        private void ApplySettingChanges()
        {
            for (int i = 0; i < settingChangers.Length; i++)
            {
                settingChangers[i].Apply();
            }
        }

        /// <summary>
        /// Always throws NotSupportedException; frames are only delivered through FetchNewImage.
        /// </summary>
        public void FetchImages(RotationSettings rotationSettings)
        {
            throw new NotSupportedException();
        }

        public byte[] GetNextBinaryFrame(int timeout, out ImageSettings settings)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Uses &amp;= rather than &amp;&amp; so every changer advances on each frame even after
        /// one reports it is busy.
        /// </summary>
        private bool UpdateSettingChanges()
        {
            bool result = true;
            for (int i = 0; i < settingChangers.Length; i++)
            {
                result &= settingChangers[i].NextFrame();
            }
            return result;
        }

        /// <summary>
        /// CompareExchange clears the field only if it still holds the completed result, so a
        /// result installed meanwhile by StartLoadingPreset stays pending.
        /// </summary>
        private void ReportSettingsChanged()
        {
            var resultToComplete = this.settingResult;
            if (resultToComplete != null)
            {
                resultToComplete.IsCompleted = true;
                Interlocked.CompareExchange<SettingResult>(ref this.settingResult, null, resultToComplete);
            }
        }
        #endregion

        /// <summary>
        /// The result code of the frame rate query is not checked; fps takes whatever the out
        /// parameter returns.
        /// </summary>
        private void CaptureFPS()
        {
            double fps;

            NativeMethods.is_GetFramesPerSecond(cameraHandle, out fps);
            this.fps = fps;
        }

        #endregion
    }
}
