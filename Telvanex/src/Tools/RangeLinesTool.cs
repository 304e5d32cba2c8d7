using System.ComponentModel;
using System.Windows;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.Settings;

namespace Telvanex.Tools
{
    /// <summary>
    /// Help lines through the centre of the video image. Whether they show follows the "Show Help
    /// Lines" system setting and the scope the running action sets: Always shows them everywhere,
    /// DuringSelection while positions are selected, and any setting but Never in the Any scope.
    /// </summary>
    public class RangeLinesTool : VideoTool
    {
        public enum VisibilityScope { None, Selection, Any }

        private SystemSettings settings;
        private VisibilityScope scope;

        public RangeLinesTool(ToolPool toolPool, DisplayManager displayManager)
            : base(toolPool, VideoToolMode.Unscaled, "RangeLines", true)
        {
        }

        public void BindTo(SystemSettings systemSettings)
        {
            if (settings != null)
                settings.rangeLineVisibility.PropertyChanged -= Setting_PropertyChanged;
            settings = systemSettings;
            settings.rangeLineVisibility.PropertyChanged += Setting_PropertyChanged;
            UpdateVisibility();
        }

        public void SetVisibilityScope(VisibilityScope visibilityScope)
        {
            scope = visibilityScope;
            UpdateVisibility();
        }

        internal override UIElement GetVisual() => new HelpLines();

        private void Setting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(UpdateVisibility);
        }

        private void UpdateVisibility()
        {
            var visibility = settings?.rangeLineVisibility.GetValue() ?? SystemSettings.RangeLinesVisibilities.Never;
            bool show = visibility == SystemSettings.RangeLinesVisibilities.Always
                || (scope == VisibilityScope.Any && visibility != SystemSettings.RangeLinesVisibilities.Never)
                || (scope == VisibilityScope.Selection && visibility == SystemSettings.RangeLinesVisibilities.DuringSelection);
            if (show)
                Show();
            else
                Hide();
        }
    }
}
