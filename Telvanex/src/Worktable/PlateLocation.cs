namespace Telvanex.Worktable
{
    /// <summary>
    /// Formerly known as ChipLocation. Naming reflects our new terminology.
    /// </summary>
    public enum PlateLocation
    {
        /// <summary>
        /// Unknown is 0, so an unset location is not taken as Left.
        /// </summary>
        Unknown,
        Left,
        Right
    }
}
