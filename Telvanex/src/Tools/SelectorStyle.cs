namespace Telvanex.Tools
{
    /// <summary>
    /// Style of visual element selector 
    /// (implemented in <see cref="VideoView"/>).
    /// </summary>
    public enum SelectorStyle
    {
        /// <summary>
        /// Select a single visual element
        /// </summary>
        Single,

        /// <summary>
        /// Select multiple visual elements 
        /// </summary>
        Multiple
    }
}
