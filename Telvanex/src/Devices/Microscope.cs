using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using log4net;
using Telvanex.Drivers;
using Telvanex.Shared;
using Telvanex.Shared.Interfaces;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;

namespace Telvanex.Devices
{
    /// <summary>
    /// The microscope optics: the tunable lens(es) found, one of them active. The lens port comes
    /// from instrument_layout.txt (LensPort); without it there is no lens. The quick settings are
    /// those of the drivers offering any.
    /// </summary>
    public class Microscope : IConfigurableDevice, IHaveQuickSettings, IDisposable
    {
        private readonly ILog logger = LogFactory.GetLogger(typeof(Microscope));
        private readonly List<IConnectableMicroscopeDriver> drivers = new();
        private IConnectableMicroscopeDriver activeDriver;

        /// <summary>
        /// The lenses are found before the quick settings are first read, so this is not raised.
        /// </summary>
        public event EventHandler<QuickSettingsChangedArgs> QuickSettingsChanged { add { } remove { } }

        public IEnumerable<QuickSetting> QuickSettings => drivers.OfType<IHaveQuickSettings>().SelectMany(d => d.QuickSettings);

        public MultiMicroscopeSettings ActiveConfiguration { get; } = new MultiMicroscopeSettings();

        /// <summary>
        /// Sets the lens current directly; null when the active lens has no current control.
        /// </summary>
        public ILensAsMicroscopeDriverContains LensCurrentAccessor => activeDriver as ILensAsMicroscopeDriverContains;

        /// <summary>
        /// Magnification of lens, optovar and camera adapter; null without an active lens.
        /// </summary>
        public double? TotalMagnification
        {
            get
            {
                var lens = activeDriver?.GetActiveLens();
                if (lens == null)
                    return null;
                return (lens.ActualMagnification ?? lens.Magnification) * (activeDriver.GetOptovarMagnification() ?? 1) * activeDriver.CameraAdapterMagnification;
            }
        }

        public void Init()
        {
            var port = InstrumentLayout.GetLayout().LensPort;
            if (string.IsNullOrEmpty(port))
            {
                logger.Info("No lens port in the instrument layout");
                return;
            }
            var lens = new LensAsMicroscopeDriver(port);
            lens.Connect();
            drivers.Add(lens);

            ChangeActiveDriver(lens);
        }

        public IEnumerable<IMicroscopeDriver> GetAvailableDrivers() => drivers;

        /// <summary>
        /// An unknown id throws before anything changes.
        /// </summary>
        public void ChangeActiveDevice(string driverId)
        {
            var target = drivers.Find(d => d.Id == driverId) ?? throw new ArgumentException("Unknown microscope " + driverId, nameof(driverId));
            ChangeActiveDriver(target);
        }

        private void ChangeActiveDriver(IConnectableMicroscopeDriver target)
        {
            if (target == activeDriver)
                return;
            activeDriver?.Deactivate();
            target.Activate();
            activeDriver = target;
            ActiveConfiguration.SetActive(target.ReadActiveSettings());
        }

        /// <summary>
        /// The settings section holds one element per lens; each driver takes its own.
        /// </summary>
        public void ConfigureDriver(XmlNode node, Action<string> errorReporter)
        {
            for (var n = node; n != null; n = n.NextSibling)
            {
                foreach (var d in drivers.Where(d => d.CanApplySettings(n)))
                    d.ApplySettings(n, errorReporter);
            }
        }

        public void LoadCurrentSettings()
        {
            ActiveConfiguration.AddSettings(drivers.Select(d => d.ReadActiveSettings()));
            if (activeDriver != null)
                ActiveConfiguration.SetActive(activeDriver.ReadActiveSettings());
        }

        public void BindSettings()
        {
            foreach (var d in drivers)
                d.BindSettings(d.ReadActiveSettings());
        }

        public void Dispose()
        {
            foreach (var d in drivers)
                d.Dispose();
            drivers.Clear();
            activeDriver = null;
        }
    }
}
