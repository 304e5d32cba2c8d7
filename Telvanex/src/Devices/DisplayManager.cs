using System;
using System.ComponentModel;
using System.Windows;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex
{
    /// <summary>
    /// Converts between lengths on the sample and pixels of the video: native video pixels ("Px",
    /// scaled with the image) and device-independent pixels of the video view on screen
    /// ("ActualPx"). The pixel size follows the camera, the lens magnification and the digital zoom.
    /// </summary>
    public class DisplayManager : INotifyPropertyChanged, IDisposable
    {
        private readonly DeviceManager deviceManager;
        private FrameworkElement videoUiParent;
        // The view size is kept here, so other threads can convert without touching the view.
        private double viewWidth;
        private double viewHeight;
        private double digitalMagnification = 1;

        public DisplayManager(DeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
            deviceManager.VideoFeed.PropertyChanged += OnVideoFeedPropertyChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True once the camera reports its pixel size and the video view has a size.
        /// </summary>
        public bool HasValues => deviceManager.VideoFeed.PixelSizeX > Length.Zero && deviceManager.VideoFeed.PixelSizeY > Length.Zero
            && viewWidth > 0 && viewHeight > 0;

        private double Magnification => (deviceManager.Microscope.TotalMagnification ?? 1) * digitalMagnification;

        /// <summary>
        /// Size on the sample of one native video pixel.
        /// </summary>
        public Length PixelWidth => deviceManager.VideoFeed.PixelSizeX / Magnification;

        public Length PixelHeight => deviceManager.VideoFeed.PixelSizeY / Magnification;

        /// <summary>
        /// The part of the sample the video shows.
        /// </summary>
        public Length VisibleAreaWidth => PixelWidth * deviceManager.VideoFeed.VideoPixelWidth;

        public Length VisibleAreaHeight => PixelHeight * deviceManager.VideoFeed.VideoPixelHeight;

        /// <summary>
        /// Size on the sample of one pixel of the video view on screen.
        /// </summary>
        public Length ActualPixelWidth => VisibleAreaWidth / viewWidth;

        public Length ActualPixelHeight => VisibleAreaHeight / viewHeight;

        public Length PxToWidth(double px) => PixelWidth * px;

        public Length PxToHeight(double px) => PixelHeight * px;

        public double DistanceToPxWidth(Length distance) => distance / PixelWidth;

        public double DistanceToPxHeight(Length distance) => distance / PixelHeight;

        public double DistanceToActualPxWidth(Length distance) => distance / ActualPixelWidth;

        public double DistanceToActualPxHeight(Length distance) => distance / ActualPixelHeight;

        public double PxWidthToActualWidth(double px) => PxToWidth(px) / ActualPixelWidth;

        public double PxHeightToActualHeight(double px) => PxToHeight(px) / ActualPixelHeight;

        /// <summary>
        /// The digital zoom as a factor (1 = none).
        /// </summary>
        public void SetDigitalMagnficiation(double factor)
        {
            digitalMagnification = factor;
            OnAllPropertiesChanged();
        }

        /// <summary>
        /// The view showing the video; its size gives the on-screen pixel size.
        /// </summary>
        public void SetVideoUiParent(FrameworkElement parent)
        {
            if (videoUiParent != null)
                videoUiParent.SizeChanged -= OnVideoUiSizeChanged;
            videoUiParent = parent;
            videoUiParent.SizeChanged += OnVideoUiSizeChanged;
            SetViewSize(parent.ActualWidth, parent.ActualHeight);
        }

        public void Dispose()
        {
            deviceManager.VideoFeed.PropertyChanged -= OnVideoFeedPropertyChanged;
            if (videoUiParent != null)
                videoUiParent.SizeChanged -= OnVideoUiSizeChanged;
        }

        private void OnVideoUiSizeChanged(object sender, SizeChangedEventArgs e) => SetViewSize(e.NewSize.Width, e.NewSize.Height);

        private void SetViewSize(double width, double height)
        {
            viewWidth = width;
            viewHeight = height;
            OnAllPropertiesChanged();
        }

        private void OnVideoFeedPropertyChanged(object sender, PropertyChangedEventArgs e) => OnAllPropertiesChanged();

        private void OnAllPropertiesChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
