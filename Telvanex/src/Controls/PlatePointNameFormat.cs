using Telvanex.Shared;

namespace Telvanex.Controls
{
    /// <summary>
    /// Format of the point name
    /// </summary>
    public enum PlatePointNameFormat
    {
        /// <summary>
        /// A1 A2 ... B1 B2 ...
        /// </summary>
        [EnumDescription("A1 A2 ... B1 B2 ...")]
        Excel,

        /// <summary>
        /// 1,1 1,2 ... 2,1 2,2 ...
        /// </summary>
        [EnumDescription("1,1 1,2 ... 2,1 2,2 ...")]
        Coordinates,

        /// <summary>
        /// 1 2 3 ... (row by row)
        /// </summary>
        [EnumDescription("1 2 3 ... (row by row)")]
        RowFirstNumbered,

        /// <summary>
        /// 1 2 3 ... (column by column)
        /// </summary>
        [EnumDescription("1 2 3 ... (column by column)")]
        ColumnFirstNumbered,
    }
}
