/*
 * Provides a draggable navigation panel for the worktable whose trigger command stays disabled
 * until both plates are installed. Once opened, it shows a WorktableView bound to the worktable,
 * the stage position and XY range, and the move command from the navigation functions. The view is
 * built on the first GetVisual and kept until CleanupVisual drops it. Settings made while the
 * panel is closed are stored on the tool and copied into the next view.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.Shared.Units;
using Telvanex.Worktable;


using Telvanex.InstrumentController;
using System.Windows.Threading;

namespace Telvanex.Tools
{
    internal class NavigationTool : DraggableTool
    {
        private readonly IStageController stageController;
        private readonly Worktable.Worktable worktable;

        /// <summary>
        /// Null while the panel is closed; IsZoomed then reads false and ignores writes, and the
        /// button-enable setter only stores its value.
        /// </summary>
        private WorktableView navigationView;

        //add Instrument controller to get access to InstrumentController.
        private InstrumentController.InstrumentController InstrumentController;
        private FunctionsForNavigation FuncNavigation;

        public NavigationTool(ToolPool toolPool, IStageController stageController, Worktable.Worktable worktable, InstrumentController.InstrumentController instrumentController, FunctionsForNavigation funcNavigation, Canvas iconData) : base(toolPool, "Navigation", "Navigation Tool", iconData, false)
        {
            this.stageController = stageController;
            this.worktable = worktable;
            
            var cmd = new SwitchDelegateCommand(_ => Toggle(), false, Dispatcher.CurrentDispatcher);
            Trigger = cmd;
            // If the command starts disabled, listen for worktable changes and also check once
            // right away, so plates already installed before construction enable it without
            // waiting for a property change.
            if (!cmd.Executable)
            {
                worktable.PropertyChanged += OnPlatesInstalled;
                OnPlatesInstalled(worktable, null);
            }

            //save the instance of the FunctionsForNavigation.
            FuncNavigation = funcNavigation;

            this.InstrumentController = instrumentController;
        }


        internal bool IsZoomed
        {
            get => navigationView?.IsZoomed ?? false;
            set
            {
                if (navigationView != null)
                {
                    navigationView.IsZoomed = value;
                }
            }
        }

        /// <summary>
        /// Kept on the tool so a value set while no view exists is applied when GetVisual creates
        /// the next one.
        /// </summary>
        private bool areLeftPlateAndMovementToPortButtonsEnabled = true;
        public bool AreLeftPlateAndMovementToPortButtonsEnabled
        {
            get => areLeftPlateAndMovementToPortButtonsEnabled;
            set
            {
                if (value != areLeftPlateAndMovementToPortButtonsEnabled)
                {
                    areLeftPlateAndMovementToPortButtonsEnabled = value;
                    if (navigationView != null)
                    {
                        navigationView.AreLeftPlateAndMovementToPortButtonsEnabled = value;
                    }
                }
            }
        }

        internal override DraggableContainer GetVisual()
        {
            if (navigationView == null)
            {
                navigationView = new WorktableView(stageController.XYZPos, stageController.GetXYRange, InstrumentController)
                {
                    MoveCmd = FuncNavigation.GetMoveCommand(),
                    DataContext = worktable,
                    AreLeftPlateAndMovementToPortButtonsEnabled = AreLeftPlateAndMovementToPortButtonsEnabled,
                };
            }
            // Each call wraps the same cached view in a fresh container.
            return new DraggableContainer { Content = navigationView};
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
            navigationView = null;
        }

        private void OnPlatesInstalled(object sender, PropertyChangedEventArgs e)
        {
            // Both plates must be present; the handler then detaches itself, so the command is
            // enabled once and never disabled again here.
            if (worktable.LeftPlate != null && worktable.RightPlate != null)
            {
                worktable.PropertyChanged -= OnPlatesInstalled;
                ((SwitchDelegateCommand)Trigger).Executable = true;
            }
        }
    }
}
