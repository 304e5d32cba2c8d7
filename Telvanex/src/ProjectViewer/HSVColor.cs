namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Stores color in hue-saturation-value color space
    /// </summary>
    public struct HSVColor
    {
        internal int hue;
        internal double saturation;
        internal double value;

        /// <summary>
        /// Initializes a new instance of the <see cref="HSVColor" /> struct.
        /// </summary>
        /// <param name="h">Hue in angles: [0;360]</param>
        /// <param name="s">Saturation in [0.0;1.0]</param>
        /// <param name="v">Value in [0.0;1.0]</param>
        public HSVColor(int h, double s, double v)
        {
            // Values are stored as given; nothing here clamps hue to [0;360] or saturation and
            // value to [0;1].
            this.hue = h;
            this.saturation = s;
            this.value = v;
        }
    }
}
