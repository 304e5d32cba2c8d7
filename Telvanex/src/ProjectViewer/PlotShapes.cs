/*
 * Plot shape: None, which is zero, Time, or Force.
 */
namespace Telvanex.ProjectViewer
{
    public enum PlotShapes
    {
        None,
        Time,
        Force
    }
}
