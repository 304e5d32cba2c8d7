/*
 * Side of a graph: None, which is zero, Left, or Right.
 */
namespace Telvanex.ProjectViewer
{
    public enum GraphSide
    {
        None,
        Left,
        Right
    }
}
