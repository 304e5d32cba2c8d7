/*
 * Plate display mode: NonInteractive, which is zero, Interactive, or TipAccessibleArea.
 */
namespace Telvanex.Controls
{
    public enum PlateDisplayMode
    {
        NonInteractive,
        Interactive,
        TipAccessibleArea,
    }
}
