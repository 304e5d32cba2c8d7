using Telvanex.Shared;

namespace Telvanex.Controls
{
    /// <summary>
    /// Describes the mode the point can be selected
    /// </summary>
    public enum PlatePointChooserMode
    {
        /// <summary>
        /// Let the user select a single point
        /// </summary>
        [EnumDescription("a point I select")]
        SelectPoint,

        /// <summary>
        /// The point is the center of the well
        /// </summary>
        [EnumDescription("center of well")]
        WellCenter,

        /// <summary>
        /// The point is the center of the complete point pattern
        /// </summary>
        [EnumDescription("center of point pattern")]
        PatternCenter,

        /// <summary>
        /// The point is a specific position relative to the center of the well
        /// </summary>
        [EnumDescription("a point relative to the well's center")]
        RelativePos
    }
}
