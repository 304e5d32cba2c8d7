using System;
using System.Xml;
using Telvanex.Shared.Units;

namespace Telvanex.Shared {
    /// <summary>
    /// Microscope driver.
    /// </summary>
    public interface IMicroscopeDriver : IDriver {

        /// <summary>
        /// Event that is fired when the z-position of the focus drive has been changed externally.
        /// For example by a focus drive or by moving the focus drive manually.
        /// Please note that a call to <see cref="SetFocusPosition"/> does not create a call
        /// to this event!
        /// </summary>
        event Action OnExternalZPositionChange;
        /// <summary>
        /// Fired if the magnification changes (from external).
        /// </summary>
        event Action OnMagnificationChange;
        /// <summary>
        /// the valid range
        /// </summary>
        Range<Length> FocusPositionRange { get; }
        /// <summary>
        /// Gets the current focus position.
        /// </summary>
        /// <returns></returns>
        Length GetFocusPosition();
        /// <summary>
        /// Sets the new focus position
        /// </summary>
        /// <param name="focusPosition"></param>
        void SetFocusPosition(Length focusPosition);
        /// <summary>
        /// Starts a continous motion in the z-axis. This function do NOT return untill you call <see cref="StopMoveFocus"/>
        /// </summary>
        /// <param name="umPerS">Target velocity in µm per second</param>
        void BeginMoveFocus(double umPerS);
        /// <summary>
        /// Stops the continous motion
        /// </summary>
        void StopMoveFocus();
        /// <summary>
        /// Gets the active lens.
        /// </summary>
        /// <returns></returns>
        LensInfo GetActiveLens();
        /// <summary>
        /// Gets the optovar magnification of the microscope.
        /// </summary>
        /// <returns></returns>
        double? GetOptovarMagnification();
        /// <summary>
        /// Gets the camera adapter magnification of the microscope.
        /// </summary>
        /// <returns></returns>
        double CameraAdapterMagnification { get; }
        /// <summary>
        /// Loads the valves and exposure times stored in the microscope settings.
        /// Returns a new instance containing all info needed by MicroscopeSettings to fill it's members
        /// </summary>
        /// <returns>Created MicroscopeSettings</returns>
        IMicroscopeSettings ReadActiveSettings();
        /// <summary>
        /// Determines if a specified node can be applied via <see cref="IMicroscopeDriver.ApplySettings(XmlNode, Action{string})"/>
        /// </summary>
        /// <param name="node">the node (same that was returned by driver upon a call to <see cref="IMicroscopeSettings.ToXml"/>)</param>
        /// <returns></returns>
        bool CanApplySettings(XmlNode node);
        /// <summary>
        /// Applies previously stored settings to the microscope.
        /// <paramref name="errorReporter"/> can be called to report errors from different threads (e.g. Firmware Worker Thread) to the main thread.
        /// </summary>
        void ApplySettings(XmlNode node, Action<string> errorReporter);

        /// <summary>
        /// Loads default data for a microscope, see <seealso cref="Model.Devices.Microscope.MicroscopeSettings.LoadDefaultData"/>
        /// </summary>
        void BindSettings(IMicroscopeSettings settings);
    }
}
