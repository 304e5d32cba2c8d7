/*
 * Collects camera settings and re-raises the active camera's quick-setting changes as its own
 * events. SetActive moves the subscription from the old active settings to the new ones. It
 * reports the old quick settings as removed and the new ones as added, so a listener can keep a
 * mirrored list in step. Settings added through AddSettings count for GlobalConfigChanged but are
 * not made active by that call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Devices
{
    /// <summary>
    /// The settings of all cameras found, one of them active (the camera shown). The quick settings
    /// are those of the active camera.
    /// </summary>
    public class MultiCameraSettings : INotifyPropertyChanged, IHaveQuickSettings
    {
        private readonly List<ICameraSettings> settings = new();
        private ICameraSettings activeSettings;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<QuickSettingsChangedArgs> QuickSettingsChanged;

        public ICameraSettings ActiveSettings => activeSettings;

        public IEnumerable<QuickSetting> QuickSettings => activeSettings?.QuickSettings ?? Enumerable.Empty<QuickSetting>();

        public bool GlobalConfigChanged => settings.Any(s => s.GlobalConfigChanged);

        public void AddSettings(IEnumerable<ICameraSettings> newSettings) => settings.AddRange(newSettings);

        /// <summary>
        /// Null leaves no camera settings active.
        /// </summary>
        public void SetActive(ICameraSettings s)
        {
            if (activeSettings != null)
            {
                activeSettings.QuickSettingsChanged -= OnQuickSettingsChanged;
                // Raised after unsubscribing and with the old settings' list, so listeners drop
                // what they were shown before the switch. Passing the already active settings
                // still gives a Remove and then an Add of the same list.
                OnQuickSettingsChanged(this, new QuickSettingsChangedArgs(QuickSettingsChangedArgs.Action.Remove, activeSettings.QuickSettings));
            }
            activeSettings = s;
            if (s != null)
            {
                s.QuickSettingsChanged += OnQuickSettingsChanged;
                OnQuickSettingsChanged(this, new QuickSettingsChangedArgs(QuickSettingsChangedArgs.Action.Add, s.QuickSettings));
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveSettings)));
        }

        /// <summary>
        /// The sender is replaced by this object, so subscribers see the collection rather than the
        /// single camera's settings.
        /// </summary>
        private void OnQuickSettingsChanged(object sender, QuickSettingsChangedArgs e) => QuickSettingsChanged?.Invoke(this, e);
    }
}
