using System.IO;
using System.Windows.Media.Imaging;

namespace Telvanex.Shared.Classes
{
    /// <summary>
    /// Small helpers shared by the program's actions and tools.
    /// </summary>
    public static class SharedFunctions
    {
        /// <summary>
        /// Saves the image that <paramref name="takeImage"/> delivers as PNG in <paramref name="folder"/>,
        /// named after <paramref name="fileNamePrefix"/> and the time stamp.
        /// </summary>
        public static void ExportImageAction(Func<BitmapSource> takeImage, string folder, string fileNamePrefix)
        {
            Directory.CreateDirectory(folder);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(takeImage()));
            using FileStream file = File.Create(Path.Combine(folder, fileNamePrefix + "_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".png"));
            encoder.Save(file);
        }
    }
}
