/*
 * Presents a draggable "Washer" worktable tool backed by one WashToolVM created in the
 * constructor, whose wash command is then registered as an external command on the device
 * manager's Bot. InitiateTipWashing adds tip-washing steps and runs that command only while it is
 * idle, otherwise warning the user. GetVisual builds a new view around the shared view model, and
 * CleanupVisual cancels the wash.
 */
using System.Windows;
using Telvanex.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Devices.DriverWrappers;
using Telvanex.Shared;
using Telvanex.Worktable;
using log4net;
using Telvanex.Shared.Logging;
using Telvanex.App.Utilities.IoC;
using Point = System.Windows.Point;
using Telvanex.App.ViewModels;
using Telvanex.App.InstrumentSync;
using Telvanex.Devices.Helpers;
using Newtonsoft.Json.Linq;
using Task = System.Threading.Tasks.Task;
using System.Windows.Controls;
using Telvanex.App.MVVM.Pipettor;
using Telvanex.App.Utilities;
using Telvanex.Data.Configs.Pipettor;

namespace Telvanex.Tools
{
    internal class WashUtensil : DraggableTool
    {
        private readonly DeviceManager deviceManager;
        private readonly Worktable.Worktable worktable;
        private WashToolVM washToolVM;
        private WashTool washTool;
        private readonly ILog logger;

        /// <summary>
        /// Field initializers run before the constructor body, so the constructor always reads true
        /// here; changing it later does not affect the view model already built.
        /// </summary>
        internal bool InitWashSteps = true;

        public WashUtensil(ToolPool toolPool, DeviceManager deviceManager, Worktable.Worktable worktable, Canvas iconData)
            : base(toolPool, "Washer", "Wash Tool", iconData, true)
        {
            this.deviceManager = deviceManager;
            this.worktable = worktable;
            washToolVM = new WashToolVM(this.deviceManager, this.worktable, InitWashSteps);
            // This needs washToolVM to exist first, because its WashCmd is what the Bot receives.
            this.deviceManager.Bot.AddExternalCmd(washToolVM.WashCmd);
            washToolVM.ShouldWashingWithoutProbeBeEnabled = InitWashSteps;
            logger = LogFactory.GetLogger(typeof(WashUtensil));
        }

        internal void InitiateTipWashing()
        {
            // Any state other than Idle, such as a running wash, leads to the warning branch
            // instead of queuing more steps.
            if (washToolVM.WashCmd.State == AfmCmdStates.Idle)
            {
                washToolVM?.AddTipWashingSteps();
                washToolVM.WashCmd.Execute(this);
            }
            else
            {
                logger.Warn("Tip washing can not be initiated. (Check if a wash procedure is in progress)");
                // Invoke shows the box on the UI thread and blocks the caller until it is
                // dismissed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Warning", $"Tip washing can not be initiated. (Check if a wash procedure is in progress)", MessageBoxButton.OK, CustomMessageBoxImage.Warning, "");
                });
            }
        }

        internal override DraggableContainer GetVisual()
        {
            // Each call makes a new view, but all views share one view model, so wash state
            // survives redraws.
            washTool = new WashTool(worktable);
            return new DraggableContainer()
            {
                Content = washTool,
                DataContext = washToolVM,
            };
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
            washToolVM?.CancelWash(new object());
        }
    }
}
