/*
 * Hosts the wash tool as a draggable tool window and owns its single WashToolVM, whose WashCmd is
 * registered with the bot at construction so it can run without the window open. GetVisual pairs a
 * new WashTool view with that same view model each time, InitiateTipWashing starts the automatic
 * sequence only when the command is idle, and cleaning up the visual cancels any run in progress.
 */
using Telvanex.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Worktable;
using log4net;
using System.Windows;
using System.Windows.Threading;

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
        /// Passed to WashToolVM as ShouldWashingWithoutProbeBeEnabled; field initializers run
        /// before the constructor body, so the view model receives true.
        /// </summary>
        internal bool InitWashSteps = true;

        public WashUtensil(ToolPool toolPool, DeviceManager deviceManager, Worktable.Worktable worktable, System.Windows.Controls.Canvas iconData)
            : base(toolPool, "Washer", "Wash Tool", iconData, true)
        {
            this.deviceManager = deviceManager;
            this.worktable = worktable;
            washToolVM = new WashToolVM(this.deviceManager, this.worktable, InitWashSteps);
            this.deviceManager.Bot.AddExternalCmd(washToolVM.WashCmd);
            washToolVM.ShouldWashingWithoutProbeBeEnabled = InitWashSteps;
            logger = LogFactory.GetLogger(typeof(WashUtensil));
        }

        internal void InitiateTipWashing()
        {
            // When the command is not idle, the request is refused with a log warning and a
            // message box shown through the dispatcher; otherwise the sequence is replaced and the
            // run receives this utensil as its argument, so Wash can hide it at the end.
            if (washToolVM.WashCmd.State == AfmCmdStates.Idle) {
                washToolVM?.AddTipWashingSteps();
                washToolVM.WashCmd.Execute(this);
            } else
            {
                logger.Warn("Tip washing can not be initiated. (Check if a wash procedure is in progress)");
                Application.Current.Dispatcher.Invoke(() => {

                    CustomMessageBox.Show("Warning", "Tip washing can not be initiated. (Check if a wash procedure is in progress)", MessageBoxButton.OK, CustomMessageBoxImage.Warning, "");
                });
            }
        }

        /// <summary>
        /// Opens the tool with the nose-cleaning steps (A1, A2, A3) in place of the user's list.
        /// </summary>
        internal void ShowForNoseCleaning()
        {
            Show();
            washTool.InitializeWashStepsForNoseCleaning();
        }

        internal override DraggableContainer GetVisual()
        {
            // The view model is shared across visuals, so the sequence survives closing and
            // reopening.
            washTool = new WashTool(worktable);
            return new DraggableContainer
            {
                Content = washTool,
                DataContext = washToolVM
            };
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
            // Cancels any wash in progress when the visual is cleaned up; with nothing running,
            // the call has no effect.
            washToolVM?.CancelWash(new object());
        }
    }
}
