using System;
using Telvanex.Shared.Data;
using Telvanex.Shared.Units;

namespace Telvanex.Shared {
    /// <summary>
    /// Receives a pointer to the native frame buffer. Its layout follows ImageSettings, and it
    /// carries no size, so the handler must not read past one frame.
    /// </summary>
    public delegate void OnFrameDelegate(IntPtr ptr);

    /// <summary>
    /// Interface to a generic camera.
    /// </summary>
    public interface IVideoDriver : IConnectableDriver {
        /// <summary>
        /// how many um one pixel in x axis corresponds 
        /// </summary>
        double UmPerXPixel { get; }

        /// <summary>
        /// how many um one pixel in y axis corresponds 
        /// </summary>
        double UmPerYPixel { get; }

        /// <summary>
        /// Load the configuration for running this VideoDriver.
        /// </summary>
        /// <returns>the configuration. never null</returns>
        ICameraSettings LoadConfiguration();

        /// <summary>
        /// Describes the frames passed to OnFrameDelegate. Read it before interpreting a buffer
        /// pointer.
        /// </summary>
        ImageSettings GetImageSettings();

        /// <summary>
        /// Triggers a new image to be acquired. This is not synchronized.
        /// </summary>
        /// <param name="OnFrame"></param>
        void FetchNewImage(OnFrameDelegate OnFrame);

        /// <summary>
        /// Identifies this camera driver instance among the connected drivers.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Disables auto exposure and sets exposure.
        /// </summary>
        /// <param name="newExposure"></param>
        /// <returns>the last auto-set exposure</returns>
        Time DisableAutoExposureAndSetExposure(Time newExposure);
        /// <summary>
        /// Set the exposure time and enables the auto exposure
        /// </summary>
        /// <param name="newExposure"></param>
        void SetExposureAndEnableAutoExposure(Time newExposure);

        /// <summary>
        /// Sets the exposure time.
        /// </summary>
        /// <param name="exposureTime"></param>
        void SetExposureTime(Time exposureTime);

        /// <summary>
        /// Sets the gain of the camera. This method might overwrite ZEN's settings for gain in the context of acquisition.
        /// </summary>
        /// <param name="gain"></param>
        void SetGain(float gain);

        /// <summary>
        /// Set the auto-gain feature.
        /// </summary>
        /// <param name="mode"></param>
        void SetAutoGain(OnOff mode);
        /// <summary>
        /// Set the auto-exposure feature.
        /// </summary>
        /// <param name="mode"></param>
        void SetAutoExposure(OnOff mode);

        /// <summary>
        /// Send a error function to the driver.
        /// The function is called by the driver, if the driver disovers a status
        /// which should be refelected within ZEN.
        /// </summary>
        /// <param name="displayStatusError"></param>
        /// <param name="displayStatusWarning"></param>
        void SendDisplayStatusFunctions(Action<Exception> displayStatusError = null, Action<Exception> displayStatusWarning = null);
    }

    /// <summary>
    /// Pixel layouts a driver can deliver. The 24-bit layouts have 3 bytes per pixel, the 32-bit
    /// ones 4 and Gray16 2, which decides the bpp passed to the native image operations.
    /// </summary>
    public enum ImageFormat {
        Bgr24,
        Bgr32,
        Bgra32,
        Rgb24,
        Gray16
    }

    /// <summary>
    /// Rotation in 90° steps. The declared order DEG0..DEG270 gives the values 0..3, matching the
    /// mode argument of the native Rotate.
    /// </summary>
    public enum RotationSettings {
        DEG0,
        DEG90,
        DEG180,
        DEG270
    }
}
