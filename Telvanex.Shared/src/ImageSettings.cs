/*
 * Holds the layout of a raw bitmap buffer: size, stride, DPI, pixel format and palette. The
 * constructor also derives ImgFormat from the WPF pixel format, so creating one with an
 * unsupported format fails at once.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telvanex.Shared;

public class ImageSettings
{
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public int Stride { get; set; }
        public double DpiX { get; set; }
        public double DpiY { get; set; }
        public PixelFormat Format { get; set; }
        public BitmapPalette Palette { get; set; }
        public ImageFormat ImgFormat { get; set; }
        public bool HasStaticIntPtr { get; set; }

        public ImageSettings(int width, int height, int stride, double dpix, double dpiy, PixelFormat format, BitmapPalette palette, bool hasStaticIntPtr)
        {
            this.PixelWidth = width;
            this.PixelHeight = height;
            this.Stride = stride;
            this.DpiX = dpix;
            this.DpiY = dpiy;
            this.Format = format;
            this.Palette = palette;
            this.HasStaticIntPtr = hasStaticIntPtr;
            // Must stay after the Format assignment, because GetImageFormat reads that property.
            this.ImgFormat = GetImageFormat();
        }

        /// <summary>
        /// Maps five WPF pixel formats one to one. Any other, such as Indexed8 or Gray8, throws
        /// InvalidOperationException.
        /// </summary>
        private ImageFormat GetImageFormat()
        {
            if (Format == PixelFormats.Bgr24)
                return ImageFormat.Bgr24;
            else if (Format == PixelFormats.Bgr32)
                return ImageFormat.Bgr32;
            else if (Format == PixelFormats.Bgra32)
                return ImageFormat.Bgra32;
            else if (Format == PixelFormats.Rgb24)
                return ImageFormat.Rgb24;
            else if (Format == PixelFormats.Gray16)
                return ImageFormat.Gray16;
            throw new InvalidOperationException($"unsupported image format: {Format} (unsupported for unmanaged processing, i.e. encoding)");
        }
    }
