/*
 * Captures frames in software on a background thread. Start launches Run, which paces itself to
 * the requested frame rate and calls GrabFrame unless paused. GrabFrame copies the active driver's
 * image, rotates it (only when the pipeline is enabled), applies the digital zoom, and sends it to
 * VideoContainer. It then publishes the frame under frameLock, increments frameCount and wakes the
 * waiters in GetNextBinaryFrame. The same lock keeps SwitchDevice from changing the camera in the
 * middle of a fetch.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.StatusManager;

namespace Telvanex.VideoPipeline
{
    /// <summary>
    /// Software video pipeline: a thread fetches frames from the active camera at a fixed rate,
    /// rotates them as the pipeline settings say, applies the digital zoom, shows them in
    /// VideoContainer and keeps the latest one for GetNextBinaryFrame.
    /// </summary>
    internal class FrameGrabber : IFrameGrabber
    {
        private readonly VideoFeed feed;
        private readonly DeviceStatus status;
        /// <summary>
        /// Integer division: 30 fps gives 33 ms; fps of 0 throws DivideByZeroException.
        /// </summary>
        private readonly int frameIntervalMs;
        private readonly object frameLock = new object();
        private Thread thread;
        /// <summary>
        /// These flags are written by callers and read by the grabber thread.
        /// </summary>
        private volatile bool running, paused;
        private volatile float magnification = 1;
        private bool errorReported;
        private byte[] lastFrame;
        private ImageSettings lastSettings;
        /// <summary>
        /// The sequence number of published frames, which waiters compare against.
        /// </summary>
        private long frameCount;

        public FrameGrabber(VideoFeed feed, PipelineSettings settings, int fps, DeviceStatus status)
        {
            this.feed = feed;
            this.status = status;
            this.frameIntervalMs = 1000 / fps;
            Settings = settings;
            VideoContainer = new VideoContainer();
        }

        public VideoContainer VideoContainer { get; }
        public ImageSource VideoFeed => VideoContainer.VideoStream;
        public bool IsReadyForSwap => running;
        public double FramesPerSecond { get; private set; }

        /// <summary>
        /// Rotation and zoom run in managed code, so there is no hardware support.
        /// </summary>
        public bool HWImplementationAvailable => false;
        public PipelineSettings Settings { get; }

        public void Start()
        {
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "FrameGrabber" };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            // Stop returns only after the loop has seen running as false and exited.
            thread?.Join();
            thread = null;
        }

        public void Pause() => paused = true;
        public void Resume() => paused = false;

        public void SwitchDevice(string camId)
        {
            lock (frameLock)
            {
                feed.ChangeActiveDevice(camId);
            }
        }

        /// <summary>
        /// Waits for the next frame; a negative timeout waits without limit.
        /// </summary>
        public byte[] GetNextBinaryFrame(int timeout, out ImageSettings settings)
        {
            lock (frameLock)
            {
                // Only a frame published after this call ends the wait, so a stale lastFrame is
                // never returned.
                var count = frameCount;
                while (frameCount == count)
                {
                    // Wait releases the lock while blocked; it returns false when the timeout
                    // elapses without a pulse.
                    if (!Monitor.Wait(frameLock, timeout))
                    {
                        throw new TimeoutException("No video frame arrived within " + timeout + " ms.");
                    }
                }
                settings = lastSettings;
                // A fresh array is allocated for each frame, so later frames never overwrite the
                // returned one.
                return lastFrame;
            }
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Values below 1 are raised to 1, which Zoom treats as no zoom.
        /// </summary>
        public void SetDigitalMagnification(double magn) => magnification = (float)Math.Max(magn, 1);

        private void Run()
        {
            var watch = Stopwatch.StartNew();
            long frames = 0;
            while (running)
            {
                var started = watch.ElapsedMilliseconds;
                if (!paused && GrabFrame())
                {
                    frames++;
                }
                if (watch.ElapsedMilliseconds >= 1000)
                {
                    // For example, 30 frames over 1010 ms gives about 29.7.
                    FramesPerSecond = frames * 1000.0 / watch.ElapsedMilliseconds;
                    frames = 0;
                    watch.Restart();
                    started = 0;
                }
                // A 33 ms interval with a 20 ms grab sleeps 13 ms; a grab that takes longer than
                // the interval skips the sleep.
                var wait = frameIntervalMs - (int)(watch.ElapsedMilliseconds - started);
                if (wait > 0)
                {
                    Thread.Sleep(wait);
                }
            }
        }

        private bool GrabFrame()
        {
            try
            {
                byte[] raw;
                ImageSettings s;
                lock (frameLock)
                {
                    var driver = feed.ActiveDriver;
                    if (driver == null)
                    {
                        return false;
                    }
                    s = driver.GetImageSettings();
                    // Example: a 640×480 Bgr24 image with stride 1920 needs 921,600 bytes.
                    var buffer = new byte[s.Stride * s.PixelHeight];
                    // The native pointer is copied while the lock is held, so the device cannot
                    // change during the fetch.
                    driver.FetchNewImage(ptr => Marshal.Copy(ptr, buffer, 0, buffer.Length));
                    raw = buffer;
                }

                int bpp = s.Format.BitsPerPixel / 8, width = s.PixelWidth, height = s.PixelHeight;
                // width and height come back as the rotated dimensions, which Zoom and the
                // settings below use.
                var frame = Rotate(raw, width, height, s.Stride, bpp, Settings.IsPipelineEnabled ? Settings.Rotation : RotationSettings.DEG0, out width, out height);
                frame = Zoom(frame, width, height, bpp, magnification);
                // The stride is width * bpp because Rotate's output has no row padding.
                var settings = new ImageSettings(width, height, width * bpp, s.DpiX, s.DpiY, s.Format, null, false);
                // Runs outside the lock; Show only queues the work to the UI thread.
                VideoContainer.Show(frame, width, height, width * bpp, s.Format);

                lock (frameLock)
                {
                    lastFrame = frame;
                    lastSettings = settings;
                    frameCount++;
                    Monitor.PulseAll(frameLock);
                }
                // Clearing the flag lets the next failure be reported again.
                errorReported = false;
                return true;
            }
            catch (Exception x)
            {
                // Reported once until a frame arrives again, so a dead camera does not flood the status.
                if (!errorReported)
                {
                    errorReported = true;
                    status.AddMessage(StatusError.RuntimeError("Video", x));
                }
                return false;
            }
        }

        /// <summary>
        /// Rotates clockwise by the given quarter turns into a buffer without row padding.
        /// </summary>
        internal static byte[] Rotate(byte[] src, int width, int height, int stride, int bpp, RotationSettings rotation, out int newWidth, out int newHeight)
        {
            bool swap = rotation == RotationSettings.DEG90 || rotation == RotationSettings.DEG270;
            newWidth = swap ? height : width;
            newHeight = swap ? width : height;
            // Source row padding (stride beyond width * bpp) is dropped.
            var dst = new byte[width * height * bpp];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int dx = x, dy = y;
                    switch (rotation)
                    {
                        // With width 4 and height 2, pixel (0,0) lands at (1,0) in the 2-wide
                        // result, the top-right corner, so the rotation is clockwise.
                        case RotationSettings.DEG90: dx = height - 1 - y; dy = x; break;
                        case RotationSettings.DEG180: dx = width - 1 - x; dy = height - 1 - y; break;
                        // Pixel (0,0) lands at (0,3), the bottom-left corner, which is three
                        // clockwise quarter turns. DEG0 and any other value copy unchanged.
                        case RotationSettings.DEG270: dx = y; dy = width - 1 - x; break;
                    }
                    Buffer.BlockCopy(src, y * stride + x * bpp, dst, (dy * newWidth + dx) * bpp, bpp);
                }
            }
            return dst;
        }

        /// <summary>
        /// Enlarges the centre 1/magnification of the frame to the full size (nearest pixel).
        /// </summary>
        internal static byte[] Zoom(byte[] src, int width, int height, int bpp, float magnification)
        {
            if (magnification <= 1)
            {
                return src;
            }
            var dst = new byte[src.Length];
            // With width 640 and magnification 2, x0 = 160, so the source columns run from 160 to
            // 479.
            double x0 = width * (1 - 1 / magnification) / 2, y0 = height * (1 - 1 / magnification) / 2;
            for (int y = 0; y < height; y++)
            {
                int sy = (int)(y0 + y / magnification);
                for (int x = 0; x < width; x++)
                {
                    int sx = (int)(x0 + x / magnification);
                    // The source is indexed as rows of width * bpp bytes, which matches Rotate's
                    // padding-free output.
                    Buffer.BlockCopy(src, (sy * width + sx) * bpp, dst, (y * width + x) * bpp, bpp);
                }
            }
            return dst;
        }
    }
}
