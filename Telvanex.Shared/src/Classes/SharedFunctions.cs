using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace Telvanex.Shared.Classes
{
    public static class SharedFunctions
    {
        /// <summary>
        /// Saves the picture <paramref name="takeImage"/> gives as PNG in <paramref name="folder"/>
        /// (created when missing), named after <paramref name="fileNamePrefix"/> and the time.
        /// </summary>
        public static void ExportImageAction(Func<BitmapSource> takeImage, string folder, string fileNamePrefix)
        {
            var image = takeImage();
            Directory.CreateDirectory(folder);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var file = File.Create(Path.Combine(folder, $"{fileNamePrefix}_{DateTime.Now:yyyyMMdd_HHmmss}.png"));
            encoder.Save(file);
        }
    }
}
