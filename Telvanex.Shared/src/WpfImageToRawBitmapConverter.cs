using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telvanex.Shared
{
    /// <summary>
    /// Turns WPF images into the encoded bytes stored with results (ImageExport's PNG) and back.
    /// </summary>
    public static class WpfImageToRawBitmapConverter
    {
        public static byte[] Convert(BitmapSource image)
        {
            var encoder = ImageExport.GetEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// The returned image is frozen, so it can be used on any thread.
        /// </summary>
        public static BitmapSource ConvertBack(byte[] data)
        {
            using var stream = new MemoryStream(data);
            BitmapSource image = ImageExport.GetDecoder(stream).Frames[0];
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Scales the image down to fit into <paramref name="size"/>, keeping its aspect ratio, and
        /// encodes it again. An image that already fits is returned as it is.
        /// </summary>
        public static byte[] CreateThumbnail(byte[] data, Size size)
        {
            BitmapSource image = ConvertBack(data);
            double scale = Math.Min(size.Width / image.PixelWidth, size.Height / image.PixelHeight);
            if (scale >= 1)
            {
                return data;
            }
            return Convert(new TransformedBitmap(image, new ScaleTransform(scale, scale)));
        }
    }
}
