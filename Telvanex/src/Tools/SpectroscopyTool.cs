/*
 * Draggable tool that builds a spectroscopy panel from the stage controller's active cantilever,
 * spectroscopy command and builder. Each GetVisual call creates a new view model, replacing the
 * stored one. It wires the view model's store action to save results asynchronously through the
 * data manager, and save failures become status messages. CleanupVisual clears the stored view
 * model's result when controls are set to be disposed.
 */
using Telvanex.Controls;
using Telvanex.DataManager;
using Telvanex.Devices;
using Telvanex.ProjectViewer;
using Telvanex.Shared;
using Telvanex.Shared.Spectroscopy;
using Telvanex.StatusManager;
using System;
using System.Collections.Generic;

namespace Telvanex.Tools
{
    internal class SpectroscopyTool : DraggableTool
    {
        private readonly IStageController stageController;
        private readonly StatusManagerVM statusManager;
        private readonly DataManager.DataManager dataManager;
        private  SpectroscopyControlVM? specVM;

        public SpectroscopyTool(ToolPool toolPool, IStageController stageController, StatusManagerVM statusManager, DataManager.DataManager dataManager, System.Windows.Controls.Canvas iconData) : base(toolPool, "Spectroscopy", "Spectroscopy Tool", iconData, true)
        {
            this.stageController = stageController;
            this.statusManager = statusManager;
            this.dataManager = dataManager;
        }

        internal override void CleanupVisual(DraggableContainer visual)
        {
#pragma warning disable CS0162 // Unreachable code detected
            if (DataPresenter.DisposeControls)
            {
                // Clearing goes through the same path as a null result, so the store command is
                // disabled and the view is notified.
                specVM?.ClearResult();
            }
#pragma warning restore CS0162 // Unreachable code detected
        }

        internal override DraggableContainer GetVisual()
        {
            // Only the stage controller's builder is offered, so the settings hold a single
            // builder–configuration pair.
            var builders = new List<ISpectroscopyBuilder>();
            builders.Add(stageController.SpectroscopyBuilder);

            specVM = new SpectroscopyControlVM(stageController.ActiveCantilever, stageController.SpecCmd, builders, (IResult r) => {
                // Save errors arrive through this callback and are turned into a status message.
                Action<Exception> callbackOnError = (Exception ex) =>
                {
                    var s = StatusError.SaveError("Spectroscopy data", ex);
                    statusManager.AddMessage(s);
                };

                dataManager.AddResultAsync(r, callbackOnError);
            });

            // The view model becomes the DataContext of the container, which the
            // SpectroscopyControl inside it uses.
            return new DraggableContainer { Content = new SpectroscopyControl(), DataContext = specVM };
        }
    }
}
