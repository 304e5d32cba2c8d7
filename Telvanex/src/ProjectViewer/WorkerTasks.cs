/*
 * Task kinds: every member but ShutDown, the last, is a Change request, such as mode, size, zoom
 * or drag; ChangeMode is zero.
 */
namespace Telvanex.ProjectViewer
{
    public enum WorkerTasks
    {
        ChangeMode,
        ChangeSize,
        ChangeContents,
        ChangeParameters,
        ChangeProperties,
        ChangeShape,
        ChangeDomain,
        ChangeVisibility,
        ChangeZoom,
        ChangeRectangle,
        ChangeDrag,
        ChangeReset,
        ShutDown
    }
}
