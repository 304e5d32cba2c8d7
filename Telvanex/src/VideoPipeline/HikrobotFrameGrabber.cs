using System;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.StatusManager;

namespace Telvanex.VideoPipeline
{
    /// <summary>
    /// Pipeline for Hikrobot cameras: their drivers grab on their own thread and hand out finished
    /// bitmaps (BmpSourceChange). This grabber applies the digital zoom to them and keeps the
    /// latest one, which the instrument controller shows and GetNextBinaryFrame returns.
    /// </summary>
    internal class HikrobotFrameGrabber : IFrameGrabber
    {
        private readonly VideoFeed feed;
        private readonly object frameLock = new object();
        private BitmapSource lastFrame;
        private long frameCount;
        private bool running, paused;
        private volatile float magnification = 1;

        public HikrobotFrameGrabber(VideoFeed feed, PipelineSettings settings, DeviceStatus status)
        {
            this.feed = feed;
            Settings = settings;
        }

        /// <summary>
        /// Null: the video comes from the drivers' bitmaps.
        /// </summary>
        public VideoContainer VideoContainer => null;
        public ImageSource VideoFeed => lastFrame;
        public bool IsReadyForSwap => running;
        public double FramesPerSecond { get; private set; }

        /// <summary>
        /// The camera delivers ready bitmaps; only the digital zoom is done in software.
        /// </summary>
        public bool HWImplementationAvailable => true;
        public PipelineSettings Settings { get; }

        public void Start()
        {
            foreach (var d in feed.GetAvailableDrivers().OfType<HikrobotVideoDriver>())
            {
                d.BmpSourceChange += OnFrame;
            }
            running = true;
        }

        public void Stop()
        {
            running = false;
            foreach (var d in feed.GetAvailableDrivers().OfType<HikrobotVideoDriver>())
            {
                d.BmpSourceChange -= OnFrame;
            }
        }

        public void Pause() => paused = true;
        public void Resume() => paused = false;
        public void SwitchDevice(string camId) => feed.ChangeActiveDevice(camId);

        /// <summary>
        /// Waits for the next bitmap; a negative timeout waits without limit.
        /// </summary>
        public byte[] GetNextBinaryFrame(int timeout, out ImageSettings settings)
        {
            BitmapSource bmp;
            lock (frameLock)
            {
                var count = frameCount;
                while (frameCount == count)
                {
                    if (!Monitor.Wait(frameLock, timeout))
                    {
                        throw new TimeoutException("No video frame arrived within " + timeout + " ms.");
                    }
                }
                bmp = lastFrame;
            }
            int stride = (bmp.PixelWidth * bmp.Format.BitsPerPixel + 7) / 8;
            var data = new byte[stride * bmp.PixelHeight];
            bmp.CopyPixels(data, stride, 0);
            settings = new ImageSettings(bmp.PixelWidth, bmp.PixelHeight, stride, bmp.DpiX, bmp.DpiY, bmp.Format, null, false);
            return data;
        }

        public void Dispose() => Stop();

        public void SetDigitalMagnification(double magn) => magnification = (float)Math.Max(magn, 1);

        private void OnFrame(BitmapSource bmp)
        {
            if (paused)
            {
                return;
            }
            bmp = Zoom(bmp, magnification);
            lock (frameLock)
            {
                lastFrame = bmp;
                frameCount++;
                Monitor.PulseAll(frameLock);
            }
        }

        /// <summary>
        /// Enlarges the centre 1/magnification of the bitmap to its full size, as FrameGrabber does.
        /// </summary>
        private static BitmapSource Zoom(BitmapSource bmp, float magnification)
        {
            if (magnification <= 1)
            {
                return bmp;
            }
            int bpp = bmp.Format.BitsPerPixel / 8, stride = bmp.PixelWidth * bpp;
            var data = new byte[stride * bmp.PixelHeight];
            bmp.CopyPixels(data, stride, 0);
            data = FrameGrabber.Zoom(data, bmp.PixelWidth, bmp.PixelHeight, bpp, magnification);
            var zoomed = BitmapSource.Create(bmp.PixelWidth, bmp.PixelHeight, bmp.DpiX, bmp.DpiY, bmp.Format, bmp.Palette, data, stride);
            zoomed.Freeze();
            return zoomed;
        }
    }
}
