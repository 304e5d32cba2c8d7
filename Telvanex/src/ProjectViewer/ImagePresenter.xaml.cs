/*
 * Shows a PNG image from the bound view model and, when its metadata gives a pixel size in
 * micrometers, a scale bar. A data-context change decodes the bytes into a frozen bitmap, puts it
 * on the image element through the dispatcher, then reads the pixel size. Resizing the image
 * element later rescales the bar from that stored pixel size and the displayed width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telvanex.ProjectViewer;

public partial class ImagePresenter : DataPresenter
{
    /// <summary>
    /// Micrometers per source pixel, set by ReadPixelWidth and read on each resize.
    /// </summary>
    private double imageUmPerPixel;
    private BitmapSource imageSource;

    public ImagePresenter()
    {
        InitializeComponent();
        this.DataContextChanged += ImagePresenter_DataContextChanged;
    }

    private void ImagePresenter_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ImagePresenterVM pvm = e.NewValue as ImagePresenterVM;
        if (pvm == null)
        {
            imageSource = null;
            return;
        }

        // OnLoad caching copies the pixels during decoding, so the stream can be disposed at the
        // end of this block; only the first frame is used.
        using (var sourceStream = new MemoryStream(pvm.ImageData))
        {
            BitmapDecoder bmpdecoder = new PngBitmapDecoder(sourceStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var bmpFrame = bmpdecoder.Frames.First();
            bmpFrame.Freeze();
            imageSource = bmpFrame;
        }

        Application.Current.Dispatcher.Invoke<ImageSource>(() => imageholder.Source = imageSource);

        if (ReadPixelWidth(pvm))
        {
            scalebar.Visibility = Visibility.Visible;
            imageholder.SizeChanged += Imageholder_SizeChanged;
        }
        else
        {
            scalebar.Visibility = Visibility.Collapsed;
        }
    }

    private bool ReadPixelWidth(ImagePresenterVM imgVm)
    {

        Tuple<string, string> value = imgVm.MetaData?.FirstOrDefault(t => t.Item1 == "ScaledPixelWidthInMicrometer");

        if (value is null) return false;

        // The value is written with the writing thread's culture: a dot value is read
        // invariantly, any other with the current culture.
        if (!double.TryParse(value.Item2, NumberStyles.Float, CultureInfo.InvariantCulture, out double pw)
            && !double.TryParse(value.Item2, out pw)) return false;

        imageUmPerPixel = pw;
        return true;
    }

    private void Imageholder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (imageSource == null) return;
        // Example: a 1000-pixel-wide image shown 500 units wide gives a factor of 0.5, so 0.2
        // micrometers per pixel becomes 0.4 per displayed unit.
        var magnificationFactor = imageholder.ActualWidth / imageSource.PixelWidth;
        scalebar.MicrometersPerPixel = imageUmPerPixel / magnificationFactor;
    }
}

public class ImagePresenterVM : DataPresenterVM
{
    public byte[] ImageData { get; set; }
    public IList<Tuple<string, string>> MetaData { get; set; }
}
