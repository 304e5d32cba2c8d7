// Stand-in for ScottPlot.WPF's WpfPlot: a control that shows its ScottPlot 5 Plot as an image,
// rendered anew on Refresh() and on resize.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF
{
    public class WpfPlot : UserControl
    {
        private readonly System.Windows.Controls.Image image = new System.Windows.Controls.Image { Stretch = Stretch.Fill };

        public WpfPlot()
        {
            Background = Brushes.Transparent;
            Content = image;
            SizeChanged += (s, e) => Refresh();
        }

        public Plot Plot { get; } = new Plot();

        /// <summary>Device pixels per WPF unit (1.5 at 150 %).</summary>
        public float DisplayScale => (float)VisualTreeHelper.GetDpi(this).DpiScaleX;

        public void Refresh()
        {
            int width = (int)(ActualWidth * DisplayScale), height = (int)(ActualHeight * DisplayScale);
            if (width < 1 || height < 1) return;
            Plot.ScaleFactor = DisplayScale;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(Plot.GetImageBytes(width, height, ImageFormat.Png));
            bitmap.EndInit();
            image.Source = bitmap;
        }
    }
}
