/*
 * Wraps the stage control panel as a draggable tool. The constructor builds one StageControl view
 * model, which serves every view the tool hands out, and a toggle command that becomes the tool's
 * trigger. While that command is not executable, the tool listens to the worktable and enables the
 * command once both plates are present. GetVisual creates the view lazily and reuses it until
 * CleanupVisual drops it.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Worktable;

namespace Telvanex.Tools
{
    internal class StageControlTool : DraggableTool
    {  
        IStageController? stageController;
        private readonly Worktable.Worktable? worktable;
        private readonly InstrumentController.InstrumentController instrumentController;
        private FunctionsForNavigation functionsNavigation;
        public StageControl StageControlVM
        {
            get { return stageControlVM; }
        }
        private StageControl stageControlVM;
        private StageControlView? controlView; //just a view. Viewmodel is under StageControlVM property
        private Telvanex.Classes.FunctionsToShareBetweenComponents sharedFunctions;

        public StageControlTool(ToolPool toolPool, Telvanex.InstrumentController.InstrumentController instrumentController, IStageController stageController, Telvanex.Worktable.Worktable worktable, FunctionsForNavigation funcNavigation, Telvanex.Classes.FunctionsToShareBetweenComponents sharedFunctions, Canvas iconData)
            : base(toolPool, "Substrate Tool", "Substrate Tool", iconData, false)
        {
            this.stageController = stageController;
            this.worktable = worktable;
            this.instrumentController = instrumentController;
            this.sharedFunctions = sharedFunctions;
            functionsNavigation = funcNavigation;
            // Dispatcher.CurrentDispatcher is the dispatcher of whichever thread runs this
            // constructor, and the command is tied to it.
            var toggleTrigger = new SwitchDelegateCommand(_ => Toggle(), true, Dispatcher.CurrentDispatcher);
            stageControlVM = new StageControl(this.functionsNavigation, this.stageController, this.worktable, this.instrumentController, this.sharedFunctions, toolPool);
            if (!toggleTrigger.Executable)
            {
                this.worktable.PropertyChanged += OnPlatesInstalled;
            }
            Trigger = toggleTrigger;
        }

        internal override DraggableContainer GetVisual()
        {
            // InitStageControl runs on every call, even when the cached view is reused.
            stageControlVM.InitStageControl();
            controlView ??= new StageControlView(stageControlVM) { DataContext = stageControlVM }; 
            return new DraggableContainer() { Content = controlView };
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
            // Only the view reference is cleared, and the view model lives on, so the next
            // GetVisual builds a fresh view around the same state.
            controlView = null;
        }

        private void OnPlatesInstalled(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Once all the plates are installed, enable the tool
            if (worktable?.LeftPlate != null && worktable?.RightPlate != null)
            {
                // Unsubscribing here means the command is enabled once and later worktable changes
                // no longer reach this handler.
                worktable.PropertyChanged -= OnPlatesInstalled;
                (Trigger as SwitchDelegateCommand).Executable = true;
            }
        }
    }
}
