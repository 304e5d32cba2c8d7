using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telvanex.Controls;
using Telvanex.Settings;

namespace Telvanex.Tools
{
    /// <summary>
    /// Lists the stored presets; applies the chosen one to every setting that accepts its parts,
    /// stores the current settings as a new preset, or removes one.
    /// </summary>
    internal class PresetUtensil : DraggableTool
    {
        private readonly SettingsHandler settings;

        public PresetUtensil(ToolPool toolPool, SettingsHandler settings, Canvas iconData)
            : base(toolPool, "Presets", "Presets", iconData, true)
        {
            this.settings = settings;
        }

        internal override DraggableContainer GetVisual()
        {
            var list = new ListBox { ItemsSource = settings.Presets, MinWidth = 200, MaxHeight = 200 };
            var name = new TextBox { MinWidth = 100, Margin = new Thickness(0, 0, 5, 0) };
            var apply = new Button { Content = "Apply", Margin = new Thickness(0, 0, 5, 0) };
            var remove = new Button { Content = "Remove", Margin = new Thickness(0, 0, 5, 0) };
            var save = new Button { Content = "Save current" };

            apply.Click += async (s, e) =>
            {
                if (list.SelectedItem is not Preset preset)
                    return;
                foreach (var driverPreset in preset.DriverPresets)
                    foreach (var target in settings.SettingsSupportingPresets.Where(t => t.CanApply(driverPreset)))
                        await target.BeginApply(driverPreset);
            };
            remove.Click += (s, e) =>
            {
                if (list.SelectedItem is Preset preset)
                {
                    settings.RemovePreset(preset);
                    list.ItemsSource = settings.Presets;
                }
            };
            save.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(name.Text))
                    return;
                var parts = settings.SettingsSupportingPresets.Select(t => t.CreatePreset()).Where(p => p != null);
                settings.AddPreset(new Preset(name.Text.Trim(), parts));
                list.ItemsSource = settings.Presets;
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0), Children = { name, save, apply, remove } };
            return new DraggableContainer { Content = new StackPanel { Margin = new Thickness(5), Children = { list, row } } };
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
        }
    }
}
