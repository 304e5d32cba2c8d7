/*
 * Lets the user rename a preset and choose which of its driver settings to keep. Each display
 * value of every driver preset becomes a SelectableSetting, included by default. ApplyResult
 * deletes the unchecked values from their owning DisplayList and writes the trimmed name back, so
 * it changes the preset in place.
 */
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System.Collections.Generic;
using System.Linq;

namespace Telvanex.Controls.Dialogs {

    // The model for the SavePresetDialog.
    // The actual user control is defined in the corresponding xaml file.

    public class SelectableSetting : SelectableItem
    {
        public SelectableSetting(IDriverPreset driverPreset, QuantifiedDisplayValue qv)
        {
            DriverPreset = driverPreset;
            Setting = qv;
            Include = true;
        }

        public override object Item => Setting;

        public QuantifiedDisplayValue Setting { get; }
        public IDriverPreset DriverPreset { get; }
    } // class SelectableSetting

    public class SavePresetDialogVM : SaveDialogVM
    {
        private readonly SettingsHandler settings;
        private readonly Preset preset;
        private readonly string initialName;

        public SavePresetDialogVM(SettingsHandler settings, Preset preset) : base(preset.Name)
        {
            this.settings = settings;
            this.preset = preset;
            this.initialName = this.preset.Name;

            // Flattened in preset order. For example, two driver presets with 3 and 2 display
            // values give 5 items, each remembering its source preset.
            Items = preset.DriverPresets.SelectMany(p => p.DisplayList.Select(qv => (SelectableItem)new SelectableSetting(p, qv))).ToList();
        }

        public override string ItemDescription => "Settings";

        /// <summary>
        /// Casts each item back to SelectableSetting to reach the DisplayList it came from.
        /// </summary>
        internal void ApplyResult()
        {
            foreach (SelectableSetting itemToRemove in Items.Where(s => !s.Include))
            {
                itemToRemove.DriverPreset.DisplayList.Remove(itemToRemove.Setting);
            }

            preset.Name = Name.Trim();
        }

        /// <summary>
        /// Comparisons are ordinal and case-sensitive. Keeping the initial name skips the duplicate
        /// check. With "Alpha" already existing, "alpha" passes unless a preset has exactly that
        /// name.
        /// </summary>
        protected override bool IsNameValid(string? newName, ref string? errorString)
        {
            if (!string.IsNullOrEmpty(newName) && string.CompareOrdinal(initialName, newName) == 0)
            {
                // The name didn't change at all.
                return true;
            }

            if (settings.Presets.Any(preset => string.CompareOrdinal(preset.Name, newName) == 0))
            {
                errorString = $"Preset {newName} already exists";
                return false;
            }

            return true;
        }

    } // class SavePresetDialogVM
}
