/*
 * Loads the video drivers, connects at most two of them and tracks which one is active, publishing
 * the first driver's image size as lengths and pixel counts. Init must run first: it fills the
 * driver list, makes the first driver active and computes sizes from its image settings and
 * micrometres per pixel. ConfigureDefaults then loads each driver's camera settings into
 * ActiveConfiguration, and BindSettings registers them and marks the active set. Changing device
 * deactivates the old driver, activates the new one and updates the active configuration; Dispose
 * disposes every loaded driver.
 */
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Telvanex.Devices
{
    public class VideoFeed : DependencyObject, INotifyPropertyChanged, IDisposable
    {
        private readonly ILog logger;
        private bool disposed;
        private DriverInfo activeDriver;
        private Action<Exception> displayStatusError;
        private Action<Exception> displayStatusWarning;
        /// <summary>
        /// One entry per connected driver, pairing it with its loaded camera settings.
        /// </summary>
        private readonly List<DriverInfo> drivers = new List<DriverInfo>();

        public event PropertyChangedEventHandler PropertyChanged;

        public MultiCameraSettings ActiveConfiguration { get; } = new MultiCameraSettings();

        public VideoFeed(Action<Exception> displayStatusError, Action<Exception> displayStatusWarning)
        {
            logger = LogFactory.GetLogger(typeof(VideoFeed));
            // Both callbacks are required because Init hands them to every driver.
            this.displayStatusError = displayStatusError ?? throw new ArgumentNullException("displayStatusError");
            this.displayStatusWarning = displayStatusWarning ?? throw new ArgumentNullException("displayStatusWarning");
        }

        public Length VideoWidth { get; private set; }

        public Length VideoHeight { get; private set; }

        public Length PixelSizeX { get; private set; }

        public Length PixelSizeY { get; private set; }

        public uint VideoPixelWidth { get; private set; }

        public uint VideoPixelHeight { get; private set; }

        internal IVideoDriver ActiveDriver
        {
            get { return activeDriver?.Driver; }
        }

        public ImageSettings Settings { get; private set; }

        internal int AvailableDriverCount
        {
            get { return drivers.Count; }
        }

        public void Init()
        {
            IList<IVideoDriver> videoDrivers = DllLoader.LoadIConnectableDriversFromMultipleEnumerators<IVideoDriver>();
            // With zero drivers this check passes and drivers[0] below throws an
            // ArgumentOutOfRangeException.
            if (videoDrivers.Count > 2)
            {
                throw new Exception("More than two Video devices are present. In order to run CAPA, we need only two");
            }

            foreach (IVideoDriver driver in videoDrivers)
            {
                logger.Info("Connecting video driver " + driver.Id);
                driver.SendDisplayStatusFunctions(displayStatusError, displayStatusWarning);
                driver.Connect();
                drivers.Add(new DriverInfo() { Driver = driver });
            }

            // The first loaded driver becomes active without Activate being called; the sizes
            // below come from it alone and are not recomputed on a device change.
            activeDriver = drivers[0];

            PixelSizeX = Length.FromMicrometer(ActiveDriver.UmPerXPixel);
            PixelSizeY = Length.FromMicrometer(ActiveDriver.UmPerYPixel);
            Settings = ActiveDriver.GetImageSettings();
            // Example: 1280 pixels at 2.5 micrometres per pixel gives a width of 3200 micrometres.
            VideoWidth = Length.FromMicrometer(Settings.PixelWidth * ActiveDriver.UmPerXPixel);
            VideoHeight = Length.FromMicrometer(Settings.PixelHeight * ActiveDriver.UmPerYPixel);
            VideoPixelWidth = (uint)Settings.PixelWidth;
            VideoPixelHeight = (uint)Settings.PixelHeight;

            // Failing to load the driver's XAML resources is only logged as a warning, so Init
            // still completes and raises the notifications below.
            try
            {
                DllLoader.LoadXamlResources(ActiveDriver);
            }
            catch (Exception e)
            {
                logger.Warn("The XAML reasources for the IVideoDriver failed to be loaded ", e);
            }

            NotifyPropertyChanged("VideoWidth");
            NotifyPropertyChanged("VideoHeight");
            NotifyPropertyChanged("Settings");
            NotifyPropertyChanged("PixelSizeX");
            NotifyPropertyChanged("PixelSizeY");
        }

        public void ActivateDefaultDevice()
        {
            ChangeActiveDriver(drivers[0]);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The disposed flag makes repeated calls no-ops; drivers are disposed only when called
        /// with true, and none is deactivated first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;

            if (disposing)
            {
                activeDriver = null;
                foreach (DriverInfo info in drivers)
                {
                    info.Driver.Dispose();
                }
            }
        }

        internal IEnumerable<IVideoDriver> GetAvailableDrivers()
        {
            return drivers.Select(d => d.Driver);
        }

        internal void ConfigureDefaults()
        {
            foreach (DriverInfo info in drivers)
            {
                info.Settings = info.Driver.LoadConfiguration();
            }

            // Depends on Init, since the driver list is empty before it.
            ActiveConfiguration.AddSettings(drivers.Select(d => d.Settings));
        }

        internal void BindSettings()
        {
            foreach (DriverInfo info in drivers)
            {
                info.Settings.Register(info.Driver);
            }

            // Needs ConfigureDefaults first, since a driver whose Settings is still null throws at
            // Register.
            ActiveConfiguration.SetActive(activeDriver.Settings);
        }

        internal void ChangeActiveDevice(string driverId)
        {
            DriverInfo target = null;
            // A null id deactivates the current driver and leaves none active with a null
            // configuration; an unknown id throws before anything changes.
            if (driverId != null)
            {
                target = drivers.Find(d => string.Equals(d.Driver.Id, driverId));
                if (target == null)
                {
                    throw new ArgumentException("driverId");
                }
            }

            ChangeActiveDriver(target);
        }

        private void ChangeActiveDriver(DriverInfo target)
        {
            // The old driver is deactivated before the new one is activated, even when both are
            // the same entry.
            activeDriver?.Driver.Deactivate();

            ICameraSettings settings = null;
            if (target != null)
            {
                target.Driver.Activate();
                settings = target.Settings;
            }

            activeDriver = target;
            ActiveConfiguration.SetActive(settings);
            NotifyPropertyChanged("ActiveDriver");
        }

        private void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private class DriverInfo
        {
            public IVideoDriver Driver { get; set; }

            public ICameraSettings Settings { get; set; }
        }
    }
}
