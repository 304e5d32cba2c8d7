/*
 * Zoom direction as a sign: ZoomOut is -1, None 0, ZoomIn 1.
 */
namespace Telvanex.ProjectViewer
{
    public enum ZoomOrientation
    {
        ZoomOut = -1,
        None = 0,
        ZoomIn = 1
    }
}
