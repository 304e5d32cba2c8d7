using System.ComponentModel;

namespace Telvanex.Shared {
    /// <summary>
    /// Settings of a camera driver.
    /// </summary>
    public interface ICameraSettings : IDriverSettings, IHaveQuickSettings, INotifyPropertyChanged {
        /// <summary>
        /// Binds the settings to the driver, so that changed values are sent to the camera.
        /// </summary>
        void Register(IVideoDriver driver);
    }
}
