using System;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Tools;
using log4net;

namespace Telvanex.Actions;

/// <summary>
/// Defines a position selection action.
/// </summary>
public abstract class SelectPosition : ActionBase
{
    /// <summary>
    /// Base for steps that read a selected point from the live camera view.
    /// </summary>
    protected ILog logger;

    /// <summary>
    /// Indicates whether the action has already been executed at least once. Prevents the action from being repeated unnecessarily (e.g., due to selector tool reinitialization if a simulated microscope is in use).
    /// </summary>
    protected bool executedAction;

    private CameraPositions? requiredCamera;

    protected SelectPosition(string name, CameraPositions? requiredCamera = null)
        : base(name)
    {
        logger = LogFactory.GetLogger(typeof (SelectPosition));
        this.requiredCamera = requiredCamera;
    }


    protected override void PrepareUI(Environment e)
    {
        base.PrepareUI(e);

        // The camera is switched only when the step names one.
        if (requiredCamera.HasValue)
        {
            CameraDependentAction.ActivateCamera(e.EnvironmentModel.DisplayManager, e.InstrumentController, requiredCamera.Value);
        }

        // Reset on every load, so a reloaded step counts as not executed until PerformAction
        // completes.
        executedAction = false;

        if (!e.EnvironmentModel.DisplayManager.HasValues)
        {
            // Throwing here stops the step from loading. ScriptVM reports this as the step's
            // error.
            throw new Exception("Not all optical components are connected");
        }

        // A missing range-lines tool is not an error. The lines are simply not scoped.
        if (e.ToolPool.TryGetTool(out RangeLinesTool rgTool))
        {
            rgTool.SetVisibilityScope(RangeLinesTool.VisibilityScope.Selection);
        }
    }

    protected override void PerformAction(Environment e)
    {
        base.PerformAction(e);
        // Set only after the base action returns without throwing.
        executedAction = true;
    }

    /// <summary>
    /// Calculates the selected position based on the selector tool position, provided the microscope magnification is known.
    /// </summary>
    protected virtual Telvanex.Shared.Units.Pos2D GetSelectedPosition(Microscope microscope, ToolPool toolPool, Telvanex.Worktable.Worktable worktable)
    {
        if (microscope.TotalMagnification == null)
        {
            // Without a magnification the selector offset cannot be turned into a position, so
            // this throws before the selector is read.
            throw new Exception("Microscope magnification could not be determined");
        }
        // Erlange die Selektorposition (die Position, auf die das Fadenkreuz bzw. der Selektor in der Mitte trifft)
        var selector = toolPool.GetTool<SelectorTool>();

        // Selektorposition in Direktkoordinaten umrechnen
        var selectorPosition = selector.GetSelectorOffset();
        logger.DebugFormat("The selected position is {0}/{1} from the video center", selectorPosition.X, selectorPosition.Y);
        // The offset is measured from the video center and converted with the worktable's active
        // video coordinates.
        return Telvanex.Shared.Units.Pos2D.FromVector(selectorPosition, worktable.ActiveVideoCoordinates);
    }
}
