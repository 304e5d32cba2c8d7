namespace Telvanex.Tools
{
    /// <summary>
    ///  Default Mode of operation for visual element selector 
    /// (implemented in <see cref="VideoView"/>).
    /// 
    /// the value <see cref="SelectorStyle"/> tells whether there are restrictions causder by.
    /// </summary>
    public enum SelectorMode
    {

        /// <summary>
        /// Not marked Flags, though the values are bits; combining them gives a value with no name.
        /// </summary>
        None = 0,
        /// <summary>
        /// Wait for the mouse to be held and dragged.
        /// </summary>
        MouseDrag =  0x0001,
        /// <summary>
        /// Wait only for the mouse move.
        /// </summary>
        MouseMove =  0x0002,       
    }
}
