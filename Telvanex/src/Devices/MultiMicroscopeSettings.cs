using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Devices
{
    /// <summary>
    /// The settings of all microscopes (lenses) found, one of them active. They are stored together
    /// in one settings section; each driver reads back its own element. As IMicroscopeSettings and
    /// IHaveQuickSettings it stands for the active microscope.
    /// </summary>
    public class MultiMicroscopeSettings : IMicroscopeSettings, IHaveQuickSettings, INotifyPropertyChanged
    {
        private readonly List<IMicroscopeSettings> settings = new();
        private IMicroscopeSettings activeSettings;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<QuickSettingsChangedArgs> QuickSettingsChanged;

        public IMicroscopeSettings ActiveSettings => activeSettings;

        public QuantifiedSelectionR<LensInfo> TargetLens => activeSettings?.TargetLens;

        public IEnumerable<QuickSetting> QuickSettings => (activeSettings as IHaveQuickSettings)?.QuickSettings ?? Enumerable.Empty<QuickSetting>();

        public bool GlobalConfigChanged => settings.Any(s => s.GlobalConfigChanged);

        public IEnumerable<QuantifiedValue> List => activeSettings?.List ?? Enumerable.Empty<QuantifiedValue>();

        public void AddSettings(IEnumerable<IMicroscopeSettings> newSettings) => settings.AddRange(newSettings);

        public void SetActive(IMicroscopeSettings s)
        {
            if (activeSettings is IHaveQuickSettings old)
            {
                old.QuickSettingsChanged -= OnQuickSettingsChanged;
                OnQuickSettingsChanged(this, new QuickSettingsChangedArgs(QuickSettingsChangedArgs.Action.Remove, old.QuickSettings));
            }
            activeSettings = s;
            if (s is IHaveQuickSettings q)
            {
                q.QuickSettingsChanged += OnQuickSettingsChanged;
                OnQuickSettingsChanged(this, new QuickSettingsChangedArgs(QuickSettingsChangedArgs.Action.Add, q.QuickSettings));
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveSettings)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetLens)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(List)));
        }

        public void SetActualLensMagnification(LensInfo lensInfo, double? actualMagnification) => activeSettings.SetActualLensMagnification(lensInfo, actualMagnification);

        public string GetDriverId() => activeSettings?.GetDriverId();

        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            foreach (var s in settings)
                s.WriteXml(writer, type);
        }

        /// <summary>
        /// Writes the settings of every microscope found and keeps the stored elements of microscopes
        /// that are not attached now (those naming none of the current driver ids).
        /// </summary>
        public void WriteMicroscopeXml(XmlWriter writer, DriverSettingsType type, XmlNode storedNode)
        {
            WriteXml(writer, type);
            if (storedNode == null)
                return;
            var ids = settings.Select(s => s.GetDriverId()).ToList();
            foreach (XmlNode child in storedNode.ChildNodes)
            {
                if (child is XmlElement e && !e.Attributes.Cast<XmlAttribute>().Any(a => ids.Contains(a.Value)))
                    e.WriteTo(writer);
            }
        }

        private void OnQuickSettingsChanged(object sender, QuickSettingsChangedArgs e) => QuickSettingsChanged?.Invoke(this, e);

        public XmlSchema GetSchema() => null;

        /// <summary>
        /// Reading goes through the drivers (IMicroscopeDriver.ApplySettings).
        /// </summary>
        public void ReadXml(XmlReader reader) => throw new NotSupportedException();

        public void WriteXml(XmlWriter writer)
        {
        }
    }
}
