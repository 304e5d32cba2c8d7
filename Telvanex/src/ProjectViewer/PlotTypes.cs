/*
 * Plot types from time and force variants up to Any; None is zero.
 */
namespace Telvanex.ProjectViewer
{
    public enum PlotTypes
    {
        None,
        TimeV,
        TimeZ,
        ForceRaw,
        ForceRoll,
        ForceReal,
        Sweeping,
        Sensitivity,
        Any
    }
}
