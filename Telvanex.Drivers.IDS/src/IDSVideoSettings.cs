/*
 * Holds the camera settings of an IDS video driver as quantified values: exposure time, gain and
 * gamma, plus on/off switches for auto exposure, auto gain and gain boost, all seeded from the
 * driver's current values and ranges. Instances come from LoadFrom, and Register then binds each
 * value to its driver setter, collecting the unregister callbacks. Exposure time keeps its
 * callbacks in a separate list so that UpdateExposureRange can replace only that value when the
 * driver's range changes. The List property is built lazily and rebuilt after auto exposure or
 * auto gain change, and presets are created from it and applied through the driver.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Telvanex.Shared;
using Telvanex.Shared.Data;
using System.Threading.Tasks;
using System.Xml.Schema;
using Telvanex.Shared.Units;

namespace Telvanex.Drivers
{
    /// <summary>
    /// Class implements the settings for IDS Video Driver.
    /// </summary>
    internal class IDSVideoSettings : ICameraSettings, IDriverSettings, IXmlSerializable, IPresetSupport, IHaveQuickSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// These titles are what LoadFromPreset compares with each preset entry's Title; an entry
        /// matching none of them is skipped.
        /// </summary>
        protected const string QV_EXPOSURE_TIME = "Exposure Time";
        protected const string QV_GAIN = "Gain";
        protected const string QV_GAMMA = "Gamma";
        protected const string QV_AUTO_EXPOSURE = "Auto Exposure";
        protected const string QV_AUTO_GAIN = "Auto Gain";
        protected const string QV_GAIN_BOOST = "Gain Boost";

        /// <inheritdoc />
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Cache of the values currently shown; null means stale, and the next read of List
        /// rebuilds it through GenerateQVList.
        /// </summary>
        private IList<QuantifiedValue> list;
        /// <summary>
        /// Kept apart from unregisterActions so that UpdateExposureRange can detach the old
        /// exposure value without touching the handlers of the other settings.
        /// </summary>
        private readonly List<Action> unregisterExposureTimeAction;
        private readonly List<Action> unregisterActions;
        private readonly IDSVideoDriver driver;

        internal QuantifiedValueTime ExposureTime { get; set; }
        internal QuantifiedValueType<int> Gain { get; set; }
        internal QuantifiedValueType<int> Gamma { get; set; }
        internal QuantifiedEnumNames<OnOff> AutoExposure { get; set; }
        internal QuantifiedEnumNames<OnOff> AutoGain { get; set; }
        internal QuantifiedEnumNames<OnOff> GainBoost { get; set; }

        private readonly QuickSettingT<Time> quickExposure;

        /// <inheritdoc />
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

        private IDSVideoSettings(IDSVideoDriver driver)
        {
            unregisterActions = new List<Action>();
            unregisterExposureTimeAction = new List<Action>();
            this.driver = driver;

            ExposureTime = new QuantifiedValueTime(QV_EXPOSURE_TIME, driver.Exposure, driver.ExposureRange, SynchStrategies.Async);
            Gain = new QuantifiedValueType<int>(QV_GAIN, driver.Gain, driver.GainRange, SynchStrategies.Async);
            // Unlike gain and exposure, gamma starts from the fixed 100 rather than a value read
            // from the driver; only its range comes from the driver.
            Gamma = new QuantifiedValueType<int>(QV_GAMMA, 100, driver.GammaRange, SynchStrategies.Async);

            AutoExposure = new QuantifiedEnumNames<OnOff>(QV_AUTO_EXPOSURE, driver.AutoExposure, SynchStrategies.Async);
            AutoGain = new QuantifiedEnumNames<OnOff>(QV_AUTO_GAIN, driver.AutoGain, SynchStrategies.Async);
            GainBoost = new QuantifiedEnumNames<OnOff>(QV_GAIN_BOOST, driver.GainBoost, SynchStrategies.Async);

            ((QuantifiedValue)AutoExposure).PropertyChanged += AutoExposure_PropertyChanged;
            ((QuantifiedValue)AutoGain).PropertyChanged += AutoGain_PropertyChanged;

            Range<Time> quickExposureTimeRange = CalcQuickExposureRange(driver);
            // This only sets the starting state; AutoExposure_PropertyChanged keeps the quick
            // setting's enabled flag in step afterwards.
            var isQuickExposureSettingEnabled = AutoExposure.GetValue() == OnOff.Off;
            quickExposure = new QuickSettingT<Time>(
                ExposureTime,
                (Time t) => t.ToMilliseconds(),
                (double t) => Time.FromMilliseconds(t),
                quickExposureTimeRange,
                isQuickExposureSettingEnabled);
        }
        
        // for quick setting for exposure time we only want to allow for a certain range of values.
        private static Range<Time> CalcQuickExposureRange(IDSVideoDriver driver)
        {
            // default range
            Time lower = Time.FromMilliseconds(Math.Ceiling(driver.ExposureRange.Min.ToMilliseconds()));
            // Only the lower bound is rounded up to a whole millisecond; the upper bound keeps the
            // driver's exact maximum.
            Time upper = Time.FromMilliseconds(driver.ExposureRange.Max.ToMilliseconds());

            // attempt to use a larger range (make sure upper limit greater than lower limit).
            double propLower = 0;
            // Each proposed bound replaces the default only when it lies strictly inside the
            // driver range. Example: range 0.05–33 ms gives lower = ceil(0.05) = 1 ms, keeps it
            // because 0 is not above 0.05, and takes upper = 20 ms; with a 10 ms maximum, 20 is
            // not inside, so upper stays 10 ms.
            if ((driver.ExposureRange.Min.ToMilliseconds() < propLower) && (propLower < driver.ExposureRange.Max.ToMilliseconds()))
            {
                lower = Time.FromMilliseconds(propLower);
            }
            double propUpper = 20;
            if ((driver.ExposureRange.Min.ToMilliseconds() < propUpper) && (propUpper < driver.ExposureRange.Max.ToMilliseconds()))
            {
                upper = Time.FromMilliseconds(propUpper);
            }

            // The last two arguments are fixed at 1 ms and 0.1 ms whatever the driver range is.
            return new Range<Time>(lower, upper, Time.FromMilliseconds(1), Time.FromMilliseconds(0.1));
        }

        /// <summary>
        /// The constructor is private, so this is the only way to build an instance.
        /// </summary>
        public static IDSVideoSettings LoadFrom(IDSVideoDriver driver)
        {
            return new IDSVideoSettings(driver);
        }

        /// <inheritdoc />
        public void Register(IVideoDriver driver)
        {
            // Any other driver type fails here before any handler is registered.
            if (driver is not IDSVideoDriver idsDriver) throw new ArgumentException($"Driver {driver} is not of type {typeof(IDSVideoDriver)}");
            AutoExposure.RegisterSyncHandler(idsDriver.SetAutoExposure, unregisterActions);
            // Exposure time goes into its own unregister list; see UpdateExposureRange.
            ExposureTime.RegisterSyncHandler(idsDriver.SetExposureTime, unregisterExposureTimeAction);
            AutoGain.RegisterSyncHandler(idsDriver.SetAutoGain, unregisterActions);
            Gain.RegisterSyncHandler(idsDriver.SetGain, unregisterActions);
            GainBoost.RegisterSyncHandler(idsDriver.SetGainBoost, unregisterActions);
            Gamma.RegisterSyncHandler(idsDriver.SetGamma, unregisterActions);
        }

        /// <inheritdoc />
        public void WriteXml(XmlWriter writer, DriverSettingsType type) {}

        /// <inheritdoc />
        public bool GlobalConfigChanged => false;
        
        /// <inheritdoc />
        public event EventHandler<QuickSettingsChangedArgs>? QuickSettingsChanged;

        /// <inheritdoc />
        public IEnumerable<QuickSetting> QuickSettings
        {
            get
            {
                // Yields at most one entry, the exposure quick setting.
                if (quickExposure != null) yield return quickExposure;
            }
        }

        /// <inheritdoc />
        public IDriverPreset CreatePreset()
        {
            // Built from List, which leaves out exposure time while auto exposure is on and gain
            // while auto gain is on.
            return new IDSVideoPreset(DriverPreset.PropertiesToDisplayList(List));
        }

        /// <inheritdoc />
        public bool CanApply(IDriverPreset preset) => preset is IDSVideoPreset;

        /// <inheritdoc />
        public Task BeginApply(IDriverPreset preset)
        {
            // CanApply lets callers check the preset type first instead of catching this
            // exception.
            if (preset is not IDSVideoPreset idsPreset) throw new InvalidOperationException($"Cannot apply presets of type {preset.GetType()} to driver type {driver.GetType()}");

            // Blocks a thread-pool thread on the wait handle of ApplyPreset's result, so the
            // returned task completes only once the driver signals that the apply has finished.
            return Task.Run(() => driver.ApplyPreset(idsPreset).AsyncWaitHandle.WaitOne());
        }

        /// <inheritdoc />
        public XmlSchema GetSchema() => null;

        /// <inheritdoc />
        public void ReadXml(XmlReader reader) { }

        /// <inheritdoc />
        public void WriteXml(XmlWriter writer) { }

        /// <summary>
        /// Initializes the <see cref="IDSVideoSettings"/> object with another <see cref="IDSVideoPreset"/> object.
        /// </summary>
        internal void LoadFromPreset(IDSVideoPreset idsPreset)
        {
            // Entries are applied in the preset's order; an unknown title is ignored, and if a
            // title appears twice, the later entry's value is the one left.
            foreach (QuantifiedDisplayValue value in idsPreset.DisplayList)
            {
                switch (value.Title)
                {
                    case QV_EXPOSURE_TIME:
                        ExposureTime.BlockingSetFrom(value.Value);
                        break;
                    case QV_GAIN:
                        Gain.BlockingSetFrom(value.Value);
                        break;
                    case QV_GAMMA:
                        Gamma.BlockingSetFrom(value.Value);
                        break;
                    case QV_AUTO_EXPOSURE:
                        AutoExposure.BlockingSetFrom(value.Value);
                        break;
                    case QV_AUTO_GAIN:
                        AutoGain.BlockingSetFrom(value.Value);
                        break;
                    case QV_GAIN_BOOST:
                        GainBoost.BlockingSetFrom(value.Value);
                        break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// Clearing the cache before raising the event makes listeners that re-read List get a
        /// freshly generated list.
        /// </summary>
        private void Invalidate()
        {
            list = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(List)));
        }

        void AutoExposure_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of SelectedValue counts here; other property notifications from auto
            // exposure are ignored.
            if (e.PropertyName == nameof(QuantifiedEnumNames<OnOff>.SelectedValue))
            {
                // Keeps the quick exposure control usable only while exposure is set by hand.
                quickExposure.IsEnabled = AutoExposure.GetValue() == OnOff.Off;
                Invalidate();
            }
        }

        void AutoGain_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This handler reacts to Value rather than SelectedValue; other notifications are
            // ignored.
            if (e.PropertyName == nameof(QuantifiedEnumNames<OnOff>.Value))
            {
                Invalidate();
            }
        }

        protected virtual void OnQuickSettingsChanged(QuickSettingsChangedArgs e)
        {
            QuickSettingsChanged?.Invoke(this, e);
        }

        /// <summary>
        ///  Generate this.list when it is null
        /// </summary>
        /// <remarks>
        ///  Include values of this.list in the following order:
        ///  1. auto exposure + exposure (only when auto exposure is off)
        ///  2. auto gain + gain (only when auto gain is off)
        ///  3. gain_boost + gamma
        /// </remarks>
        private IList<QuantifiedValue> GenerateQVList()
        {
            // Example: auto exposure On and auto gain Off give AutoExposure, AutoGain, Gain,
            // GainBoost, Gamma, with ExposureTime left out.
            var res = new List<QuantifiedValue>();
            if (AutoExposure != null)
            {
                res.Add(AutoExposure);
            }

            if (ExposureTime != null)
            {
                // The selection is compared as the enum name string "Off"; a null AutoExposure
                // counts as manual and keeps exposure time visible.
                if (AutoExposure == null || AutoExposure.SelectedValue == OnOff.Off.ToString())
                {
                    res.Add(ExposureTime);
                }
            }

            if (AutoGain != null)
            {
                res.Add(AutoGain);
            }

            if (Gain != null)
            {
                if (AutoGain == null || AutoGain.SelectedValue == OnOff.Off.ToString())
                {
                    res.Add(Gain);
                }
            }

            if (GainBoost != null)
            {
                res.Add(GainBoost);
            }

            if (Gamma != null)
            {
                res.Add(Gamma);
            }

            return res;
        }

        internal void UpdateExposureRange() {
            // Old exposure handlers must be detached first, or the replaced value would stay
            // synced with the driver alongside the new one.
            foreach (var action in unregisterExposureTimeAction)
            {
                action.Invoke();
            }

            // Cleared so that the next update does not run callbacks that belong to a value
            // already dropped.
            unregisterExposureTimeAction.Clear();

            // A new value object is built because its range comes from the driver's current
            // ExposureRange; the other settings keep their objects and handlers.
            ExposureTime = new QuantifiedValueTime(QV_EXPOSURE_TIME, driver.Exposure, driver.ExposureRange, SynchStrategies.Async);
            ExposureTime.RegisterSyncHandler(driver.SetExposureTime, unregisterExposureTimeAction);

            // Rebinding points the quick setting at the new value and the recalculated range, so
            // its edits reach the driver.
            this.quickExposure.Rebind(ExposureTime, CalcQuickExposureRange(driver));
            // The cached list would otherwise still hold the old ExposureTime object.
            Invalidate();
        }
    }
}
