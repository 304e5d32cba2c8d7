/*
 * Internal frame source exposing a WPF image feed, frame rate, readiness for swap and settings.
 * Callers start, stop, pause and resume it, switch camera by id, read frame bytes with their image
 * settings under a timeout, and set digital magnification.
 */
using System.Windows.Media;
using Telvanex.Settings;
using Telvanex.Shared;

namespace Telvanex.VideoPipeline
{
    internal interface IFrameGrabber
    {
        VideoContainer VideoContainer { get; }
        ImageSource VideoFeed { get; }
        bool IsReadyForSwap { get; }
        double FramesPerSecond { get; }
        bool HWImplementationAvailable { get; }
        PipelineSettings Settings { get; }

        void Start();
        void Stop();
        void Pause();
        void Resume();

        void SwitchDevice(string camId);
        byte[] GetNextBinaryFrame(int timeout, out ImageSettings settings);
        void Dispose();

        void SetDigitalMagnification(double magn);
    }
}
