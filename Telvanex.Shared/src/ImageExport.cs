/*
 * Supplies PNG as the export format: Format resolves the System.Drawing PNG format once, when the
 * class is first used, and the encoder and decoder are WPF PNG types that match Extension.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace Telvanex.Shared;

public static class ImageExport
{
    public static readonly System.Drawing.Imaging.ImageFormat Format = ImageExport.GetImageFormat();

    public static readonly string Extension = ".png";

    private static System.Drawing.Imaging.ImageFormat GetImageFormat()
    {
        // This runs in a static field initializer, so on older Windows the exception surfaces as a
        // TypeInitializationException on first use of the class.
        if (OperatingSystem.IsWindowsVersionAtLeast(6, 1, 0, 0))
        {
            return System.Drawing.Imaging.ImageFormat.Png;
        }
        throw new PlatformNotSupportedException("PNG format is only supported on Windows 6.1 and later.");
    }

    public static BitmapEncoder GetEncoder()
    {
        return new PngBitmapEncoder();
    }

    public static BitmapDecoder GetDecoder(Stream stream)
    {
        // OnLoad decodes the whole image while the decoder is built, so the stream can be closed
        // afterwards.
        return new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
    }
}
