/*
 * Exposes a camera driver's exposure time, gain and their on/off auto modes as quantified values,
 * plus one quick exposure slider. LoadFrom builds every value from the driver's current readings
 * and ranges. Register then ties each value to the matching driver setter. The exposure-time
 * binding is tracked apart from the others, so UpdateExposureRange can replace only that value
 * when the driver's exposure range changes. List is built lazily and rebuilt after Invalidate,
 * which runs on auto-mode changes and range refreshes.
 */
using Telvanex.Shared.Data;
using Telvanex.Shared.Units;
using System.ComponentModel;

namespace Telvanex.Shared
{
    internal class HikrobotVideoSettings : ICameraSettings
    {
        protected const string QV_EXPOSURE_TIME = "Exposure Time";
        protected const string QV_GAIN = "Gain";
        protected const string QV_AUTO_EXPOSURE = "Auto Exposure";
        protected const string QV_AUTO_GAIN = "Auto Gain";

        private IList<QuantifiedValue>? list;
        /// <summary>
        /// Holds only the exposure-time unregister actions, so UpdateExposureRange can unhook that
        /// one binding without touching the auto-mode and gain bindings kept in unregisterActions.
        /// </summary>
        private readonly List<Action> unregisterExposureTimeAction;
        private readonly List<Action> unregisterActions;
        private readonly HikrobotVideoDriver driver;
        /// <summary>
        /// Assigned once, in the constructor; when the exposure value is replaced, Rebind points it
        /// at the new value instead of creating a new quick setting.
        /// </summary>
        private readonly QuickSettingT<Time>? quickExposure;
        internal QuantifiedValueTime? exposureTime;

        public event EventHandler<QuickSettingsChangedArgs>? QuickSettingsChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Cached until Invalidate sets the field to null; the next read rebuilds it from the
        /// current auto-mode states.
        /// </summary>
        public IEnumerable<QuantifiedValue> List
        {
            get
            {
                if (list == null)
                {
                    list = GenerateQVList();
                }
                return list;
            }
        }

        /// <summary>
        /// Narrows the driver's exposure range to 0.02–20 ms for the quick slider. A quick bound
        /// replaces a driver bound only when it lies strictly inside the driver range. For example,
        /// a driver range of 0.01–100 ms gives 0.02–20 ms, while 0.05–10 ms stays 0.05–10 ms.
        /// </summary>
        private static Range<Time> CalcQuickExposureRange(HikrobotVideoDriver driver)
        {
            double minMs = driver.ExposureRange.Min.ToMilliseconds();
            double maxMs = driver.ExposureRange.Max.ToMilliseconds();
            double quickMinMs = 0.02, quickMaxMs = 20;
            Time lower = minMs < quickMinMs && quickMinMs < maxMs ? Time.FromMilliseconds(quickMinMs) : Time.FromMilliseconds(minMs);
            Time upper = minMs < quickMaxMs && quickMaxMs < maxMs ? Time.FromMilliseconds(quickMaxMs) : Time.FromMilliseconds(maxMs);

            return new Range<Time>(lower, upper, Time.FromMilliseconds(1), Time.FromMilliseconds(0.1));
        }
        /// <summary>
        /// Entries come in a fixed order: auto exposure, exposure time, auto gain, gain. A manual
        /// value is left out unless its auto switch is null or its SelectedValue reads Off.
        /// </summary>
        private IList<QuantifiedValue> GenerateQVList()
        {
            List<QuantifiedValue> list = new();
            if (AutoExposure != null)
            {
                list.Add(AutoExposure);
            }
            if (ExposureTime != null)
            {
                if (AutoExposure == null || AutoExposure.SelectedValue == OnOff.Off.ToString())
                {
                    list.Add(ExposureTime);
                }
            }
            if (AutoGain != null)
            {
                list.Add(AutoGain);
            }
            if (Gain != null)
            {
                if (AutoGain == null || AutoGain.SelectedValue == OnOff.Off.ToString())
                {
                    list.Add(Gain);
                }
            }
            return list;
        }
        private HikrobotVideoSettings(HikrobotVideoDriver driver)
        {
            unregisterActions = new();
            unregisterExposureTimeAction = new();

            this.driver = driver;

            // The setter runs here while quickExposure is still null, so it skips the rebind and
            // raises no QuickSettingsChanged during construction.
            ExposureTime = new QuantifiedValueTime(QV_EXPOSURE_TIME, driver.ExposureTime, driver.ExposureRange, SynchStrategies.SynchAndWaitForResynch);
            Gain = new QuantifiedValueType<float>(QV_GAIN, driver.Gain, driver.GainRange, SynchStrategies.SynchAndWaitForResynch);
            AutoExposure = new QuantifiedEnumNames<OnOff>(QV_AUTO_EXPOSURE, driver.AutoExposure, SynchStrategies.SynchAndWaitForResynch);
            AutoGain = new QuantifiedEnumNames<OnOff>(QV_AUTO_GAIN, driver.AutoGain, SynchStrategies.SynchAndWaitForResynch);
            AutoExposure.PropertyChanged += AutoExposure_PropertyChanged;
            AutoGain.PropertyChanged += AutoGain_PropertyChanged;


            // Converts between Time and milliseconds for the slider. It starts enabled only if
            // auto exposure reads Off now; AutoExposure_PropertyChanged keeps that flag current
            // afterwards.
            quickExposure = new QuickSettingT<Time>(
                    ExposureTime,
                    t => t.ToMilliseconds(),   // Base-value conversion
                    v => Time.FromMilliseconds(v),
                    CalcQuickExposureRange(driver),
                    AutoExposure.GetValue() == OnOff.Off);
        }

        /// <summary>
        /// Always false for these settings.
        /// </summary>
        public bool GlobalConfigChanged => false;

        /// <summary>
        /// Yields at most one entry, the quick exposure setting.
        /// </summary>
        public IEnumerable<QuickSetting> QuickSettings
        {
            get
            {
                if (quickExposure != null)
                {
                    yield return quickExposure;
                }
            }
        }
        /// <exception cref="DriverException"></exception>
        public static HikrobotVideoSettings LoadFrom(HikrobotVideoDriver driver)
        {
            return new HikrobotVideoSettings(driver);
        }
        internal QuantifiedValueTime? ExposureTime
        {
            get => exposureTime;
            // Once quickExposure exists, each new value rebinds it with a range recomputed from
            // the driver and announces the quick settings with an Add action.
            set
            {
                exposureTime = value;
                if (quickExposure != null && driver != null)
                {
                    quickExposure.Rebind(ExposureTime!, CalcQuickExposureRange(driver));

                    QuickSettingsChanged?.Invoke(this, new(QuickSettingsChangedArgs.Action.Add, QuickSettings.ToList()));
                }
            }
        }
        internal QuantifiedValueType<float>? Gain { get; set; }
        internal QuantifiedEnumNames<OnOff>? AutoExposure { get; set; }
        internal QuantifiedEnumNames<OnOff>? AutoGain { get; set; }

        /// <summary>
        /// Throws ArgumentException for any other driver type. The exposure-time handler goes into
        /// its own list so that it can be replaced later.
        /// </summary>
        public void Register(IVideoDriver driver)
        {
            HikrobotVideoDriver? hikrobotDriver = driver as HikrobotVideoDriver;
            if (hikrobotDriver == null)
                throw new ArgumentException("Driver " + driver + " is not of type " + typeof(HikrobotVideoDriver));

            SettingsHelper.RegisterSyncHandler(AutoExposure, hikrobotDriver.SetAutoExposure, unregisterActions);
            SettingsHelper.RegisterSyncHandler(ExposureTime!, hikrobotDriver.SetExposureTime, unregisterExposureTimeAction);
            SettingsHelper.RegisterSyncHandler(AutoGain, hikrobotDriver.SetAutoGain, unregisterActions);
            SettingsHelper.RegisterSyncHandler(Gain!, hikrobotDriver.SetGain, unregisterActions);
        }
        private void InvokeQuickSettings()
        {
            QuickSettingsChanged?.Invoke(this, new QuickSettingsChangedArgs(QuickSettingsChangedArgs.Action.Add, QuickSettings.ToList()));
        }

        /// <summary>
        /// Listeners that re-read List after this event get a freshly built list.
        /// </summary>
        private void Invalidate()
        {
            list = null;

            PropertyChanged?.Invoke(this, new(nameof(List)));
        }

        /// <exception cref="DriverException"></exception>
        internal void UpdateExposureRange()
        {
            // Unhooks the old exposure value's sync handlers before building its replacement. The
            // list is then cleared so those actions never run twice.
            foreach (Action action in unregisterExposureTimeAction)
            {
                action.Invoke();
            }
            unregisterExposureTimeAction.Clear();

            // Assigning through the property rebinds quickExposure and raises
            // QuickSettingsChanged.
            this.ExposureTime = new QuantifiedValueTime(QV_EXPOSURE_TIME, driver.ExposureTime, driver.ExposureRange, SynchStrategies.SynchAndWaitForResynch);
            SettingsHelper.RegisterSyncHandler(ExposureTime!, driver.SetExposureTime, unregisterExposureTimeAction);

            quickExposure!.Rebind(ExposureTime!, CalcQuickExposureRange(driver));

            // Drops the cached list, so the next read of List holds the new exposure value.
            Invalidate();
        }

        /// <summary>
        /// When auto exposure changes, the quick slider is enabled only for Off, and the list is
        /// rebuilt so exposure time appears or disappears.
        /// </summary>
        private void AutoExposure_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AutoExposure.SelectedValue))
            {
                quickExposure!.IsEnabled = AutoExposure!.GetValue() == OnOff.Off;
                Invalidate();
            }
        }
        /// <summary>
        /// Gain has no quick setting, so this handler reacts only to Value changes and just
        /// rebuilds the list.
        /// </summary>
        private void AutoGain_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AutoGain.Value))
            {
                Invalidate();
            }
        }

        /// <summary>
        /// None of the XML members are supported; every call throws NotSupportedException.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer, DriverSettingsType type)
        {
            throw new NotSupportedException();
        }

        public System.Xml.Schema.XmlSchema? GetSchema()
        {
            throw new NotSupportedException();
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            throw new NotSupportedException();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            throw new NotSupportedException();
        }
    }
}
