using System.Windows;
using System.Windows.Controls;
using Telvanex.Controls;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    /// <summary>
    /// Buttons that advance, retract or home the probe through the stage controller's commands.
    /// </summary>
    internal class ProbeControlTool : DraggableTool
    {
        private readonly IStageController bot;

        public ProbeControlTool(ToolPool toolPool, DeviceManager deviceManager, IStageController bot, Worktable.Worktable worktable, Canvas iconData)
            : base(toolPool, "ProbeControl", "Probe Up/Down", iconData, true)
        {
            this.bot = bot;
        }

        internal override DraggableContainer GetVisual()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };
            panel.Children.Add(new Button { Content = "Advance", Command = bot.AdvanceCmd, Margin = new Thickness(0, 0, 5, 0) });
            panel.Children.Add(new Button { Content = "Retract", Command = bot.RetractCmd, Margin = new Thickness(0, 0, 5, 0) });
            panel.Children.Add(new Button { Content = "Home", Command = bot.HomeCmd });
            return new DraggableContainer { Content = panel };
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
        }
    }
}
