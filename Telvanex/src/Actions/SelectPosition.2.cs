/*
 * Base for actions that pick a position on the video. PrepareUI optionally switches to a required
 * camera, clears executedAction, checks the optical components and limits range lines to the
 * selection; PerformAction then sets executedAction. GetSelectedPosition turns the selector tool's
 * offset into a position in active video coordinates.
 */
using System;
using Telvanex.Shared.Logging;
using Telvanex.Tools;
using Telvanex.Settings;
using Telvanex.Shared.Units;
using Environment = Telvanex.Actions.ActionBaseResources.Environment;
using Telvanex.Worktable;
using log4net;

namespace Telvanex.Actions;

public abstract class SelectPosition : ActionBase
{
    protected ILog logger;
    protected bool executedAction;
    /// <summary>
    /// When null, PrepareUI leaves the current camera unchanged.
    /// </summary>
    private readonly CameraPositions? requiredCamera;

    protected SelectPosition(string name, CameraPositions? requiredCamera = null) : base(name)
    {
        logger = LogFactory.GetLogger(typeof(SelectPosition));
        this.requiredCamera = requiredCamera;
    }

    protected override void PrepareUI(Environment e)
    {
        base.PrepareUI(e);

        if (requiredCamera.HasValue)
            CameraDependentAction.ActivateCamera(
                e.EnvironmentModel.DisplayManager,
                e.InstrumentController,
                requiredCamera.Value);

        // Reset on each preparation, so executedAction only reports a PerformAction run after the
        // latest PrepareUI.
        executedAction = false;

        // Checked after any camera activation, so it sees the display state that follows the
        // switch.
        if (!e.EnvironmentModel.DisplayManager.HasValues)
            throw new Exception("Not all optical components are connected");

        if (e.ToolPool.TryGetTool(out RangeLinesTool rangeLinTool))
            rangeLinTool.SetVisibilityScope(RangeLinesTool.VisibilityScope.Selection);
    }
    

    protected override void PerformAction(Environment e)
    {
        base.PerformAction(e);
        
        executedAction = true;
    }

    protected virtual Pos2D GetSelectedPosition(
        Devices.Microscope microscope, ToolPool toolPool, Worktable.Worktable worktable)
    {
        // A null magnification aborts with an exception before the selector offset is read.
        if (microscope.TotalMagnification == null)
            throw new Exception("Microscope magnification could not be determined");

        var selectedOffset = toolPool.GetTool<SelectorTool>().GetSelectorOffset();

        logger.DebugFormat("The selected position is {0}/{1} from the video center",
            selectedOffset.X, selectedOffset.Y);

        // The offset is relative to the video center and is combined with the active video
        // coordinates.
        return Pos2D.FromVector(selectedOffset, worktable.ActiveVideoCoordinates);
    }
}
