namespace Telvanex.Shared
{
    /// <summary>
    /// Used to provide normalized information about pixelformats across various APIs and their different representations
    /// </summary>
    public class PixelFormatInfo
    {
        public PixelFormatInfo(string pixelFormatName, int bitsPerPixel)
        {
            this.BitsPerPixel = bitsPerPixel;
            this.PixelFormatName = pixelFormatName;
        }

        public int BitsPerPixel { get; }

        public string PixelFormatName { get; }
    }
}
