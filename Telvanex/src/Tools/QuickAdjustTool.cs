using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    /// <summary>
    /// Video overlay with a slider for one quick setting (digital zoom, camera and microscope
    /// values...). Ctrl+Space steps to the next enabled setting; the mouse wheel over the overlay
    /// moves the slider by 1 % of its range per notch.
    /// </summary>
    public class QuickAdjustTool : VideoTool
    {
        private readonly List<QuickSetting> settings = new List<QuickSetting>();
        private QuickSetting current;
        private StackPanel visual;

        public QuickAdjustTool(ToolPool toolPool) : base(toolPool, VideoToolMode.Unscaled, "QuickAdjust", true)
        {
        }

        public void Add(QuickSetting setting)
        {
            if (!settings.Contains(setting))
                settings.Add(setting);
        }

        public void Remove(QuickSetting setting)
        {
            settings.Remove(setting);
            if (current == setting)
                UpdateSettings();
        }

        public void Clear()
        {
            settings.Clear();
            UpdateSettings();
        }

        /// <summary>Keeps the shown setting if it is still enabled, else takes the first enabled one.</summary>
        public void UpdateSettings()
        {
            if (current == null || !current.IsEnabled || !settings.Contains(current))
                Select(settings.FirstOrDefault(s => s.IsEnabled));
        }

        /// <summary>Steps to the next enabled setting, wrapping around.</summary>
        public void ToggleSetting()
        {
            var enabled = settings.Where(s => s.IsEnabled).ToList();
            if (enabled.Count == 0)
            {
                Select(null);
                return;
            }
            Select(enabled[(enabled.IndexOf(current) + 1) % enabled.Count]);
        }

        internal override UIElement GetVisual()
        {
            visual = new StackPanel
            {
                Width = 300,
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0))
            };
            visual.MouseWheel += (s, e) =>
            {
                if (current == null)
                    return;
                current.Value += (current.Maximum - current.Minimum) / 100 * e.Delta / 120;
                e.Handled = true;
            };
            Select(current);
            return visual;
        }

        private void Select(QuickSetting setting)
        {
            current = setting;
            if (visual == null)
                return;
            visual.Children.Clear();
            visual.DataContext = setting;
            if (setting == null)
            {
                visual.Children.Add(new TextBlock { Text = "No quick settings", Foreground = Brushes.White, Margin = new Thickness(5) });
                return;
            }
            var title = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(5, 5, 5, 0) };
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(QuickSetting.Title)));
            var slider = new Slider { Margin = new Thickness(5), Minimum = setting.Minimum, Maximum = setting.Maximum };
            slider.SetBinding(RangeBase.ValueProperty, new Binding(nameof(QuickSetting.Value)) { Mode = BindingMode.TwoWay });
            visual.Children.Add(title);
            visual.Children.Add(slider);
        }
    }
}
