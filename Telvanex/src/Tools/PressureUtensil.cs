using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    /// <summary>
    /// Pressure controller panel: shows the measured pressure and sets or releases the target pressure.
    /// </summary>
    internal class PressureUtensil : DraggableTool
    {
        private readonly DeviceManager deviceManager;
        private DispatcherTimer timer;

        public PressureUtensil(ToolPool toolPool, DeviceManager deviceManager, SystemSettings systemSettings, Canvas iconData)
            : base(toolPool, "Pressure", "Pressure Tool", iconData, true)
        {
            this.deviceManager = deviceManager;
        }

        internal override DraggableContainer GetVisual()
        {
            var measured = new TextBlock { Margin = new Thickness(0, 0, 0, 5) };
            var target = new TextBox { MinWidth = 80, Margin = new Thickness(0, 0, 5, 0) };
            var set = new Button { Content = "Set [mbar]", Margin = new Thickness(0, 0, 5, 0) };
            var release = new Button { Content = "Release" };
            set.Click += (s, e) =>
            {
                if (double.TryParse(target.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double mbar) && deviceManager.IsPressureControllerReady)
                    deviceManager.PressureController.SetPressure(Pressure.FromMillibar(mbar));
            };
            release.Click += (s, e) =>
            {
                if (deviceManager.IsPressureControllerReady)
                    deviceManager.PressureController.ReleasePressure();
            };

            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (s, e) => measured.Text = deviceManager.IsPressureControllerReady
                ? $"Pressure: {deviceManager.PressureController.PressureHistory.GetLatestValue():F1} mbar (target {deviceManager.PressureController.TargetPressure.ToMillibar():F1} mbar)"
                : "Pressure controller not ready";
            timer.Start();

            var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { target, set, release } };
            return new DraggableContainer { Content = new StackPanel { Margin = new Thickness(5), Children = { measured, row } } };
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
            timer?.Stop();
        }
    }
}
