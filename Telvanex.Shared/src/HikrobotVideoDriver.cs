/*
 * Wraps one camera through the SDK: Connect opens it, fixes the pixel format, caches its size,
 * exposure, gain and auto modes, starts grabbing and then loads the settings, and it must succeed
 * before Activate. Activate starts a background loop that takes one frame at a time until
 * Deactivate clears the flag and joins the thread; FetchNewImage takes a single frame on the
 * caller's thread. Each setter writes to the camera first, then updates its cached property and
 * reports the value to the settings. SDK calls passed to Check turn a non-OK result into a
 * DriverException.
 */
using System;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using log4net;
using MvCamCtrl.NET;
using Telvanex.Shared.Data;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;

namespace Telvanex.Shared
{
    /// <summary>
    /// Driver for a Hikrobot GigE camera (created by HikrobotCameraEnumerator). The camera delivers
    /// BGR8 frames; while the driver is active, a grab thread hands each frame to BmpSourceChange.
    /// </summary>
    public class HikrobotVideoDriver : IVideoDriver
    {
        private const string DriverName = "Hikrobot Camera Driver";
        /// <summary>
        /// Serves both as the time GrabFrame waits for a frame and as the pause in GrabLoop after a
        /// failed grab.
        /// </summary>
        private const int FrameTimeoutMs = 1000;
        private static readonly ILog logger = LogFactory.GetLogger(typeof(HikrobotVideoDriver));

        private readonly MyCamera camera = new MyCamera();
        private MyCamera.MV_CC_DEVICE_INFO deviceInfo;
        private HikrobotVideoSettings settings;
        private ImageSettings imageSettings;
        private Action<Exception> displayStatusWarning;
        private bool isConnected;
        /// <summary>
        /// Volatile because GrabLoop reads it on its own thread while Activate and Deactivate write
        /// it on the caller's.
        /// </summary>
        private volatile bool isActive;
        private Thread grabThread;

        public HikrobotVideoDriver(MyCamera.MV_CC_DEVICE_INFO deviceInfo)
        {
            this.deviceInfo = deviceInfo;
            // The MAC address tells the cameras apart.
            Id = (((ulong)deviceInfo.nMacAddrHigh << 32) | deviceInfo.nMacAddrLow).ToString("X12");
        }

        /// <summary>
        /// Raised on the grab thread with each frame (frozen) while the driver is active.
        /// </summary>
        public event Action<BitmapSource> BmpSourceChange;

        public string Id { get; }

        /// <summary>
        /// The SDK reports no sensor pixel size, so these stay 0.
        /// </summary>
        public double UmPerXPixel { get; }
        public double UmPerYPixel { get; }

        internal Time ExposureTime { get; private set; }
        internal Range<Time> ExposureRange { get; private set; }
        internal float Gain { get; private set; }
        internal Range<float> GainRange { get; private set; }
        internal OnOff AutoExposure { get; private set; }
        internal OnOff AutoGain { get; private set; }

        public void Connect()
        {
            Check(camera.MV_CC_CreateDevice_NET(ref deviceInfo));
            Check(camera.MV_CC_OpenDevice_NET());
            Check(camera.MV_CC_SetEnumValue_NET("PixelFormat", (uint)MyCamera.MvGvspPixelType.PixelType_Gvsp_BGR8_Packed));

            var width = new MyCamera.MVCC_INTVALUE();
            var height = new MyCamera.MVCC_INTVALUE();
            Check(camera.MV_CC_GetIntValue_NET("Width", ref width));
            Check(camera.MV_CC_GetIntValue_NET("Height", ref height));
            // Three bytes per BGR pixel give the stride: an image 1920 pixels wide has rows of
            // 5760 bytes.
            imageSettings = new ImageSettings((int)width.nCurValue, (int)height.nCurValue, (int)width.nCurValue * 3, 96, 96, PixelFormats.Bgr24, null, false);

            ReadExposure();
            var gain = GetFloat("Gain");
            Gain = gain.fCurValue;
            GainRange = new Range<float>(gain.fMin, gain.fMax);
            AutoExposure = GetAuto("ExposureAuto");
            AutoGain = GetAuto("GainAuto");

            // isConnected is set only after every step above succeeds, so after a failed Connect,
            // Activate throws.
            Check(camera.MV_CC_StartGrabbing_NET());
            isConnected = true;
            // Loaded after the cached values are read; while settings is null, the setters below
            // skip reporting to it.
            settings = HikrobotVideoSettings.LoadFrom(this);
        }

        public void Activate()
        {
            if (!isConnected)
            {
                throw new InvalidOperationException(DriverName + " is not connected");
            }
            if (isActive)
            {
                return;
            }
            isActive = true;
            // A background thread, so it does not keep the process alive.
            grabThread = new Thread(GrabLoop) { IsBackground = true, Name = DriverName };
            grabThread.Start();
        }

        public void Deactivate()
        {
            // Join waits for the current pass to end, which can take up to a frame timeout or the
            // one-second pause after a failure.
            isActive = false;
            grabThread?.Join();
            grabThread = null;
        }

        public ICameraSettings LoadConfiguration() => settings;

        public ImageSettings GetImageSettings() => imageSettings;

        public void FetchNewImage(OnFrameDelegate OnFrame)
        {
            // The pointer given to OnFrame is only valid during the callback, since GrabFrame
            // frees the buffer right after it returns.
            GrabFrame(frame => OnFrame(frame.pBufAddr));
        }

        public Time DisableAutoExposureAndSetExposure(Time newExposure)
        {
            // The exposure is read from the camera before auto exposure is switched off, so the
            // returned value is what was in effect, possibly one chosen by auto mode.
            Time lastExposure = FromMicroseconds(GetFloat("ExposureTime").fCurValue);
            SetAutoExposure(OnOff.Off);
            SetExposureTime(newExposure);
            return lastExposure;
        }

        public void SetExposureAndEnableAutoExposure(Time newExposure)
        {
            SetExposureTime(newExposure);
            SetAutoExposure(OnOff.On);
        }

        public void SetExposureTime(Time exposureTime)
        {
            // The SDK takes microseconds: 5 ms becomes 5000.
            Check(camera.MV_CC_SetFloatValue_NET("ExposureTime", (float)(exposureTime.ToMilliseconds() * 1000)));
            ExposureTime = exposureTime;
            settings?.ExposureTime?.SynchFromExtern(exposureTime);
        }

        public void SetGain(float gain)
        {
            Check(camera.MV_CC_SetFloatValue_NET("Gain", gain));
            Gain = gain;
            settings?.Gain?.SynchFromExtern(gain);
        }

        /// <summary>
        /// On switches the camera to continuous auto mode (2), Off to off (0). Each setter reports
        /// the value back to the settings, whose values wait for that (SynchAndWaitForResynch).
        /// </summary>
        public void SetAutoGain(OnOff mode)
        {
            Check(camera.MV_CC_SetEnumValue_NET("GainAuto", mode == OnOff.On ? 2u : 0u));
            AutoGain = mode;
            settings?.AutoGain?.SynchFromExtern(mode);
        }

        /// <summary>
        /// Switching auto exposure off makes the exposure it settled on the manual value.
        /// </summary>
        public void SetAutoExposure(OnOff mode)
        {
            Check(camera.MV_CC_SetEnumValue_NET("ExposureAuto", mode == OnOff.On ? 2u : 0u));
            AutoExposure = mode;
            settings?.AutoExposure?.SynchFromExtern(mode);
            if (mode == OnOff.Off && settings != null)
            {
                // Re-reads the current exposure and its range from the camera, then has the
                // settings refresh their range.
                ReadExposure();
                settings.UpdateExposureRange();
            }
        }

        public void SendDisplayStatusFunctions(Action<Exception> displayStatusError = null, Action<Exception> displayStatusWarning = null)
        {
            this.displayStatusWarning = displayStatusWarning;
        }

        public void Dispose()
        {
            // Deactivate runs first so the grab thread has stopped before grabbing stops and the
            // device closes; the results of these SDK calls go unchecked.
            Deactivate();
            if (isConnected)
            {
                camera.MV_CC_StopGrabbing_NET();
                camera.MV_CC_CloseDevice_NET();
                isConnected = false;
            }
            // Called whether or not Connect got as far as opening the device.
            camera.MV_CC_DestroyDevice_NET();
        }

        private void GrabLoop()
        {
            while (isActive)
            {
                try
                {
                    // Each frame is turned into a bitmap while the SDK buffer is still held,
                    // frozen so other threads can use it, then handed to listeners.
                    GrabFrame(frame =>
                    {
                        var info = frame.stFrameInfo;
                        var bitmap = BitmapSource.Create(info.nWidth, info.nHeight, 96, 96, PixelFormats.Bgr24, null, frame.pBufAddr, (int)info.nFrameLen, info.nWidth * 3);
                        bitmap.Freeze();
                        BmpSourceChange?.Invoke(bitmap);
                    });
                }
                catch (DriverException e)
                {
                    // Grab errors are logged and reported as warnings and the loop goes on after a
                    // pause; only DriverException is caught here.
                    logger.Warn("Could not get a frame from the camera", e);
                    displayStatusWarning?.Invoke(e);
                    Thread.Sleep(FrameTimeoutMs);
                }
            }
        }

        private void GrabFrame(Action<MyCamera.MV_FRAME_OUT> use)
        {
            var frame = new MyCamera.MV_FRAME_OUT();
            // Check throws before the try, so a failed or timed-out grab never reaches
            // FreeImageBuffer.
            Check(camera.MV_CC_GetImageBuffer_NET(ref frame, FrameTimeoutMs));
            try
            {
                use(frame);
            }
            finally
            {
                // Returning the buffer in finally keeps it from staying held when use throws.
                camera.MV_CC_FreeImageBuffer_NET(ref frame);
            }
        }

        private MyCamera.MVCC_FLOATVALUE GetFloat(string key)
        {
            var value = new MyCamera.MVCC_FLOATVALUE();
            Check(camera.MV_CC_GetFloatValue_NET(key, ref value));
            return value;
        }

        private void ReadExposure()
        {
            var exposure = GetFloat("ExposureTime");
            // The SDK reports microseconds; e.g. 2500 becomes 2.5 ms.
            ExposureTime = FromMicroseconds(exposure.fCurValue);
            ExposureRange = new Range<Time>(FromMicroseconds(exposure.fMin), FromMicroseconds(exposure.fMax));
        }

        private OnOff GetAuto(string key)
        {
            var value = new MyCamera.MVCC_ENUMVALUE();
            Check(camera.MV_CC_GetEnumValue_NET(key, ref value));
            // Any nonzero mode, not only continuous, counts as On.
            return value.nCurValue == 0 ? OnOff.Off : OnOff.On;
        }

        private static Time FromMicroseconds(float us) => Time.FromMilliseconds(us / 1000d);

        private static void Check(int result)
        {
            if (result != MyCamera.MV_OK)
            {
                // The result is shown as eight hex digits.
                throw new DriverException($"Hikrobot camera SDK error 0x{result:X8}", DriverName);
            }
        }
    }
}
