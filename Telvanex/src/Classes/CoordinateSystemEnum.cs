/*
 * Chooses the Stage, Substrate or None coordinate system; Stage is zero.
 */
namespace Telvanex.Classes
{
    public enum CoordinateSystemEnum
    {
        Stage,

        Substrate,

        None
    }
}
