/*
 * Names four drawing orientations; VGA is the zero default.
 */
namespace Telvanex.ProjectViewer
{
    public enum DrawOrientations
    {
        VGA,
        Standard,
        invertedZ,
        invertedVZ
    }
}
