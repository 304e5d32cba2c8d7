using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telvanex.VideoPipeline
{
    /// <summary>
    /// The image the video view shows. The frame grabber writes each processed frame into it; a
    /// frame of another size (another camera) replaces the bitmap behind the same VideoStream.
    /// </summary>
    public class VideoContainer
    {
        private readonly ImageDrawing drawing = new ImageDrawing();
        private WriteableBitmap bitmap;

        /// <summary>
        /// Created on the UI thread, so the video view can bind to it.
        /// </summary>
        internal VideoContainer()
        {
            VideoStream = Application.Current.Dispatcher.Invoke(() => new DrawingImage(drawing));
        }

        public ImageSource VideoStream { get; }

        /// <summary>
        /// Copies the frame to the bitmap on the UI thread without waiting for it.
        /// </summary>
        internal void Show(byte[] frame, int width, int height, int stride, PixelFormat format)
        {
            VideoStream.Dispatcher.BeginInvoke(() =>
            {
                if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height || bitmap.Format != format)
                {
                    bitmap = new WriteableBitmap(width, height, 96, 96, format, null);
                    drawing.ImageSource = bitmap;
                    drawing.Rect = new Rect(0, 0, width, height);
                }
                bitmap.WritePixels(new Int32Rect(0, 0, width, height), frame, stride, 0);
            });
        }
    }
}
