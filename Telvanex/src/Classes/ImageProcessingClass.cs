/*
 * Autofocuses a microscope lens and locates a probe in camera frames using OpenCV. FindPeakIndex
 * and FindPeakIndexBySweep change the lens current through the device manager and grab a frame
 * from the instrument controller after each change. Each frame is scored with one of two sharpness
 * measures chosen by SharpnessAlgorithm: HowSharpIsTheImageTenengrad, or HowSharpIsTheProbe, which
 * hands the frame to LargestNPixelBrightnessChange. FindProbeCenter takes one frame, asks
 * CenterProbeClass for the probe's pixel position and turns its offset from the frame centre into
 * stage coordinates using the display manager and worktable. All collaborators except
 * CenterProbeClass come from the Environment given to the constructor.
 */
using Telvanex.Controls.Dialogs;
using Telvanex.Shared.Logging;
using log4net;
using OpenCvSharp;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using Rect = OpenCvSharp.Rect;

#nullable disable

namespace Telvanex.Classes
{
    using Devices;
    using InstrumentController;
    using Properties;
    using Shared;
    using Shared.Logging;
    using Shared.Units;


    public class ImageProcessingClass
    {
        #region Member Fields

        private InstrumentController instrumentController;
        private CenterProbeClass centerProbeClass;
        private DisplayManager displayManager;
        private DeviceManager deviceManager;
        private Worktable.Worktable Worktable;
        private readonly ILog logger;

        #endregion Member Fields

        #region Constructors

        /// <summary>
        /// The CenterProbeClass is created here; every other collaborator is taken from env, so the
        /// instance shares the device manager, display manager, instrument controller and worktable
        /// with the rest of the program.
        /// </summary>
        public ImageProcessingClass(Environment env)
        {
            this.centerProbeClass = new CenterProbeClass();
            this.displayManager = env.EnvironmentModel.DisplayManager;
            this.deviceManager = env.DeviceManager;
            this.instrumentController = env.InstrumentController;
            this.Worktable = env.Worktable;
            this.logger = LogFactory.GetLogger(typeof(ImageProcessingClass));
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Finds the best WD in a given range
        /// </summary>
        public void FindPeakIndex(double startRange, double endRange, double rangeSize, SharpnessAlgorithm sharpnessAlgorithm, ref bool runWhile)
        {
            // This check runs before runWhile is tested, so a zero argument throws even when the
            // search is cancelled. All currents here are in milliamps, as passed to
            // Current.FromMilliAmp.
            if(startRange == 0 || endRange == 0 || rangeSize == 0) throw new ArgumentException("startRange, endRange and rangeSize have a zero value");
            byte[] array;
            ImageSettings imagesettings;

            // The quarter points are also set before the loop. If the loop never runs, all
            // sharpness values stay at MaxValue and the method throws below.
            var firstCurrent = startRange + rangeSize/4;
            var middleCurrent = startRange + rangeSize*2/4;
            var lastCurrent = startRange + rangeSize * 3 / 4;

            // runWhile is a ref to the caller's flag and is read again at each loop test, so
            // clearing it stops the search before the next pass.
            if (!runWhile) return;
           
                if (deviceManager.Microscope.LensCurrentAccessor != null)
                {
                    // double.MaxValue marks a point that has not been measured. The middle point
                    // is measured only in the first pass; later passes inherit its score from the
                    // winner.
                    double FirstSharpnessValue = double.MaxValue;
                    double SecondSharpnessValue = double.MaxValue;
                    double ThirdSharpnessValue = double.MaxValue;
                    bool ThirdWonLastPass = false;

                    // Each pass samples the quarter points of [startRange, startRange +
                    // rangeSize], keeps the half-width window around the sharpest point and halves
                    // rangeSize. The loop stops once rangeSize is 0.4 or less; starting from 8 mA,
                    // it runs five passes, with sizes 8, 4, 2, 1 and 0.5.
                    while (rangeSize > 0.4 && runWhile)
                    {
                        firstCurrent = startRange + rangeSize / 4;
                        middleCurrent = startRange + rangeSize * 2 / 4;
                        lastCurrent = startRange + rangeSize * 3 / 4;
                        deviceManager.Microscope.LensCurrentAccessor.SetCurrent(Current.FromMilliAmp(firstCurrent));
                        Thread.Sleep(290);
                        array = instrumentController.GetNextBinaryImage(out imagesettings);

                        if (sharpnessAlgorithm == SharpnessAlgorithm.Tenengrad) FirstSharpnessValue = HowSharpIsTheImageTenengrad(array, imagesettings);
                        else FirstSharpnessValue = HowSharpIsTheProbe(array, imagesettings);

                        if (SecondSharpnessValue == double.MaxValue)
                        {
                            deviceManager.Microscope.LensCurrentAccessor.SetCurrent(Current.FromMilliAmp(middleCurrent));
                            Thread.Sleep(290);
                            array = instrumentController.GetNextBinaryImage(out imagesettings);
                            if (sharpnessAlgorithm == SharpnessAlgorithm.Tenengrad) SecondSharpnessValue = HowSharpIsTheImageTenengrad(array, imagesettings);
                            else SecondSharpnessValue = HowSharpIsTheProbe(array, imagesettings);
                        }
                   

                        deviceManager.Microscope.LensCurrentAccessor.SetCurrent(Current.FromMilliAmp(lastCurrent));
                        Thread.Sleep(290);
                        array = instrumentController.GetNextBinaryImage(out imagesettings);
                        
                        if (sharpnessAlgorithm == SharpnessAlgorithm.Tenengrad) ThirdSharpnessValue =  HowSharpIsTheImageTenengrad(array, imagesettings);
                        else ThirdSharpnessValue = HowSharpIsTheProbe(array, imagesettings);

                        ThirdWonLastPass = false;
                        // The next middle point always lands on this pass's winner, which is why
                        // that score is copied into SecondSharpnessValue. With start 10 and size 8
                        // the points are 12, 14 and 16. If 12 wins, the next points are 11, 12 and
                        // 13; if 14 wins, start becomes 12 and they are 13, 14 and 15; if 16 wins,
                        // start becomes 14 and they are 15, 16 and 17. Ties go to the earlier
                        // point.
                        if (FirstSharpnessValue >= SecondSharpnessValue && FirstSharpnessValue >= ThirdSharpnessValue)
                        {
                            endRange = middleCurrent;
                            SecondSharpnessValue = FirstSharpnessValue;
                        }
                        else if (SecondSharpnessValue >= FirstSharpnessValue && SecondSharpnessValue >= ThirdSharpnessValue)
                        {
                            startRange = firstCurrent;
                            endRange = lastCurrent;
                        }
                        else if (ThirdSharpnessValue >= FirstSharpnessValue && ThirdSharpnessValue >= SecondSharpnessValue)
                        {
                            startRange = middleCurrent;
                            SecondSharpnessValue = ThirdSharpnessValue;
                            // After this branch the middle and third scores are equal. In the last
                            // pass, this flag stops the final selection from choosing
                            // middleCurrent on that tie.
                            ThirdWonLastPass = true;
                        }
                        rangeSize = rangeSize / 2;
                    }
                    // A Tenengrad score that was NaN or infinite is also reported as MaxValue, so
                    // it triggers this exception too if it is still held.
                    if (FirstSharpnessValue == double.MaxValue || SecondSharpnessValue == double.MaxValue || ThirdSharpnessValue == double.MaxValue)
                        throw new Exception("Could not determine sharpness values");

                    // The final current is one of the last pass's three points, chosen by that
                    // pass's scores. The lens is left at it and nothing is returned.
                    if (FirstSharpnessValue >= SecondSharpnessValue && FirstSharpnessValue >= ThirdSharpnessValue)
                    {
                        logger.Debug($"current={firstCurrent}, sharpness={FirstSharpnessValue}");
                        deviceManager.Microscope.LensCurrentAccessor.SetCurrent(Current.FromMilliAmp(firstCurrent));
                        return;
                    }
                    if (!ThirdWonLastPass && SecondSharpnessValue >= FirstSharpnessValue && SecondSharpnessValue >= ThirdSharpnessValue)
                    {
                        logger.Debug($"current={middleCurrent}, sharpness={SecondSharpnessValue}");
                        deviceManager.Microscope.LensCurrentAccessor.SetCurrent(Current.FromMilliAmp(middleCurrent));
                        return;
                    }

                    if (ThirdSharpnessValue >= FirstSharpnessValue && ThirdSharpnessValue >= SecondSharpnessValue)
                    {
                        logger.Debug($"current={lastCurrent}, sharpness={ThirdSharpnessValue}");
                        deviceManager.Microscope.LensCurrentAccessor.SetCurrent(Current.FromMilliAmp(lastCurrent));
                        return;
                    }
                }
                else
                {
                    throw new Exception("Lens current accessor is null");
                }
        }

        

        /// <summary>
        /// Scores focus as the variance of the Sobel gradient magnitude over the central third of
        /// the frame; sharper edges give larger values. It throws on null input, on formats other
        /// than 8 or 24 bits per pixel, and on an empty Mat. A NaN or infinite result is returned
        /// as double.MaxValue.
        /// </summary>
        public double HowSharpIsTheImageTenengrad(byte[] imageData, ImageSettings settings)
        {
            if (imageData == null || settings == null)
                throw new ArgumentNullException("imageData and settings must not be null.");

            // Determine OpenCV mat type based on bits per pixel
            MatType matType;
            // This assumes one byte per channel: 8 bits gives 1 channel and 24 gives 3, while 16
            // or 32 bits give 2 or 4 and are rejected.
            int channels = settings.Format.BitsPerPixel / 8;
            if (channels == 1)
                matType = MatType.CV_8UC1;
            else if (channels == 3)
                matType = MatType.CV_8UC3;
            else
                throw new NotSupportedException($"Unsupported channel count: {channels}");

            // The bytes are copied in one block, so imageData must hold tightly packed rows of
            // PixelWidth × channels bytes, no longer than the Mat's buffer.
            using (var img = new Mat(settings.PixelHeight, settings.PixelWidth, matType))
            {
                // Copy raw image data into Mat
                Marshal.Copy(imageData, 0, img.Data, imageData.Length);

                if (img.Empty())
                    throw new ArgumentException("Image data is empty or invalid.");

                // Convert to grayscale if needed
                Mat gray = null;
                try
                {
                    if (img.Channels() > 1)
                    {
                        gray = new Mat();
                        Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
                    }
                    else
                    {
                        gray = img;
                    }

                    // The window is centred and a third of each dimension, at least 1 pixel; for a
                    // 1024×768 frame it is 341×256 at (341, 256).
                    int roiWidth = Math.Max(1, gray.Width / 3);
                    int roiHeight = Math.Max(1, gray.Height / 3);
                    int x = (gray.Width - roiWidth) / 2;
                    int y = (gray.Height - roiHeight) / 2;
                    var roi = new Rect(x, y, roiWidth, roiHeight);

                    using (var roiGray = new Mat(gray, roi)) // Create a Mat for the ROI
                    {
                        using (var gx = new Mat())
                        using (var gy = new Mat())
                        {
                            Cv2.Sobel(roiGray, gx, MatType.CV_64F, 1, 0, 3);
                            Cv2.Sobel(roiGray, gy, MatType.CV_64F, 0, 1, 3);

                            using (var magnitude = new Mat())
                            {
                                Cv2.Magnitude(gx, gy, magnitude);

                                // Only the standard deviation is used; its square is the variance
                                // of the gradient magnitude.
                                Cv2.MeanStdDev(magnitude, out _, out Scalar std);
                                double sharpnessValue = std.Val0 * std.Val0; // variance

                                if (double.IsNaN(sharpnessValue) || double.IsInfinity(sharpnessValue))
                                {
                                    return double.MaxValue;
                                }

                                return sharpnessValue;
                            }
                        }
                    }
                }
                finally
                {
                    // Dispose gray only if it is a separate Mat from img
                    if (gray != null && gray != img)
                        gray.Dispose();
                }
            }
        }



        /// <summary>
        /// Measures edge contrast as the largest change in column-average brightness between
        /// columns two pixels apart. The window starts at one third of the width and half the
        /// height of img.
        /// </summary>
        public static double LargestNPixelBrightnessChange(Mat img, ImageSettings settings)
        {
            int pixelGap = 2;

            // For a 1024×768 frame the window is 341 columns wide from x 341, and runs from row
            // 384 to row 611, a height of |612 − 384| = 228.
            int roiWidth = Math.Max(1, img.Width / 3);

            int yend = 2 * img.Height / 3 + 100; ;
            int ystart = img.Height / 2;
            //Calculate height
            int height = Math.Abs(yend - ystart);

            int xstart = img.Width / 3;
            Rect roi = new Rect(xstart, ystart, roiWidth, height);
            var roiMat = new Mat(img, roi);

            Mat gray = new Mat();
            // A 3-channel BGR input is converted; a one-channel input is used as it is.
            if (roiMat.Channels() > 1)
                Cv2.CvtColor(roiMat, gray, ColorConversionCodes.BGR2GRAY);
            else
                roiMat.CopyTo(gray);

            int width = gray.Width;
            int grayHeight = gray.Height;

            // First, compute the average brightness for each column in the ROI
            double[] colAverages = new double[width];

            // At<byte> reads one byte per pixel, so each column average lies between 0 and 255.
            for (int x = 0; x < width; x++)
            {
                double colSum = 0;
                for (int y = 0; y < grayHeight; y++)
                {
                    colSum += gray.At<byte>(y, x);
                }
                colAverages[x] = colSum / grayHeight;
            }

            // Then, compute the difference between each pair of columns, adjusting for the pixel gap
            double largestBrightnessChange = 0;

            // A window two columns wide or narrower leaves this loop empty, and the result is 0.
            for (int x = 0; x < width - pixelGap; x++)
            {
                double brightnessDifference = Math.Abs(colAverages[x + pixelGap] - colAverages[x]);

                if (brightnessDifference > largestBrightnessChange)
                {
                    largestBrightnessChange = brightnessDifference;
                }
            }

            return largestBrightnessChange;
        }


        /// <summary>
        /// Builds the same Mat as HowSharpIsTheImageTenengrad, with the same null, format and empty
        /// checks, then returns LargestNPixelBrightnessChange of it.
        /// </summary>
        public double HowSharpIsTheProbe(byte[] imageData, ImageSettings settings)
        {
            if (imageData == null || settings == null)
                throw new ArgumentNullException("imageData and settings must not be null.");

            // Determine OpenCV mat type based on bits per pixel
            MatType matType;
            int channels = settings.Format.BitsPerPixel / 8;
            if (channels == 1)
                matType = MatType.CV_8UC1;
            else if (channels == 3)
                matType = MatType.CV_8UC3;
            else
                throw new NotSupportedException($"Unsupported channel count: {channels}");

            using (var img = new Mat(settings.PixelHeight, settings.PixelWidth, matType))
            {
                // Copy raw image data into Mat
                Marshal.Copy(imageData, 0, img.Data, imageData.Length);

                if (img.Empty())
                    throw new ArgumentException("Image data is empty or invalid.");

                // Convert to grayscale if needed
                Mat gray = null;
                try
                {
                    if (img.Channels() > 1)
                    {
                        gray = new Mat();
                        Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
                    }
                    else
                    {
                        gray = img;
                    }

                    return LargestNPixelBrightnessChange(img, settings);

                }
                finally
                {
                    // Dispose gray only if it is a separate Mat from img
                    if (gray != null && gray != img)
                        gray.Dispose();
                }
            }
        }

        /// <summary>
        /// Grabs one frame and locates the probe. If the probe is found, it writes the probe's
        /// stage position and the two offsets and returns true. Otherwise it returns false with the
        /// out values left as default Pos2D. An unsupported format or any exception also returns
        /// false, after an error box is shown.
        /// </summary>
        public bool FindProbeCenter(ref Pos2D PositionCenterOfProbe, out Pos2D NewMeasuredProbeOffset, out Pos2D DifferenceBetweenCenterOfStageAndProbeCenter)
        {
            NewMeasuredProbeOffset = new Pos2D();
            DifferenceBetweenCenterOfStageAndProbeCenter = new Pos2D();
            try
            {

                ImageSettings imagesettings;
                byte[] imageData = instrumentController.GetNextBinaryImage(out imagesettings);
                if (imageData == null || imagesettings == null)
                    throw new ArgumentNullException("imageData and settings must not be null.");


                MatType matType;
                int channels = imagesettings.Format.BitsPerPixel / 8;
                if (channels == 1)
                    matType = MatType.CV_8UC1;
                else if (channels == 3)
                    matType = MatType.CV_8UC3;

                else
                {
                    CustomMessageBox.Show($"Unsupported channel count: {channels}","Error", MessageBoxButton.OK, CustomMessageBoxImage.Error);
                    return false;
                }

                Mat img = new Mat(imagesettings.PixelHeight, imagesettings.PixelWidth, matType);

                Marshal.Copy(imageData, 0, img.Data, imageData.Length);
                var PixelWidth_half = img.Width / 2;
                var PixelHeight_half = img.Height / 2;
                Tuple<int, int, bool> centerProbePos = this.centerProbeClass.FindCenteProbePosition(img, 50, 60);
                // Item1 and Item2 are the probe's pixel column and row, and Item3 says whether it
                // was found. Y is flipped because rows grow downward, so a probe above the centre
                // gives a positive Y.
                Vector vectorposDifferenceToCenter = new Vector(centerProbePos.Item1- PixelWidth_half, PixelHeight_half- centerProbePos.Item2);

                //correct for zoom
                double correctfordigitalzoom = this.instrumentController.DigitalZoom.NumericalValue / 100;
                // Digital zoom is a percentage: at 200 the factor is 2, so a 100-pixel offset
                // becomes 50.
                vectorposDifferenceToCenter.X = vectorposDifferenceToCenter.X / correctfordigitalzoom;
                vectorposDifferenceToCenter.Y = vectorposDifferenceToCenter.Y / correctfordigitalzoom;


                //turn from pixels to proportion of display

                Vector vectorposDifferenceToCenterProportion = new Vector(vectorposDifferenceToCenter.X/img.Width, vectorposDifferenceToCenter.Y/img.Height);
         

                //What does the proportion represent in absolute pixels of the videodevice?
                Vector vectorposDifferenceToCenterInVideoDevicePixels = new Vector(vectorposDifferenceToCenterProportion.X* this.deviceManager.VideoFeed.VideoPixelWidth, vectorposDifferenceToCenterProportion.Y * this.deviceManager.VideoFeed.VideoPixelHeight);

                // The offset becomes a fraction of the frame, then video device pixels, then
                // physical size. In a 1000-pixel-wide frame with a 2000-pixel device, 50 pixels is
                // 0.05 of the width, which is 100 device pixels.
                Vector2D Offset = new Vector2D(displayManager.PxToWidth(vectorposDifferenceToCenterInVideoDevicePixels.X), displayManager.PxToHeight(vectorposDifferenceToCenterInVideoDevicePixels.Y));

                if (centerProbePos.Item3)
                {

                    Pos3D BotPos = this.deviceManager.Bot.LatestXYZPos;

                    DifferenceBetweenCenterOfStageAndProbeCenter = new Pos2D(Offset.X, Offset.Y, this.Worktable.StageCoordinates);
                    // The stage position is the bot's XY plus camToStageOffset plus Offset.
                    // NewMeasuredProbeOffset subtracts the bot's XY again, so it equals Offset
                    // plus camToStageOffset.
                    PositionCenterOfProbe = new Pos2D(Offset.X + BotPos.X + this.Worktable.camToStageOffset.X, Offset.Y + BotPos.Y + this.Worktable.camToStageOffset.Y, this.Worktable.StageCoordinates);
                    NewMeasuredProbeOffset = new Pos2D(PositionCenterOfProbe.X - BotPos.X, PositionCenterOfProbe.Y - BotPos.Y, this.Worktable.StageCoordinates);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Debug("Exception during autofocus routine", ex);
				CustomMessageBox.Show("Exception during autofocus routine:\n" + ex.Message,"Error", MessageBoxButton.OK, CustomMessageBoxImage.Error);
            }

            return false;
        }

        /// <summary>
        /// Steps the lens current evenly from startRange to startRange + rangeSize over intervals
        /// samples and returns (best sharpness, its current, step). The lens is not moved to the
        /// best current afterwards. If no frame is scored, the result is (double.MinValue,
        /// startRange, step).
        /// </summary>
        public Tuple<double, double, double> FindPeakIndexBySweep(double startRange, double rangeSize,int intervals, SharpnessAlgorithm sharpnessAlgorithm, ref bool runWhile)
        {
            if (deviceManager.Microscope.LensCurrentAccessor == null)
                throw new InvalidOperationException("Lens current accessor is null");
            if (rangeSize <= 0)
                throw new ArgumentException("rangeSize");

            byte[] array;
            ImageSettings imagesettings;

            // Dividing by intervals − 1 puts the last sample on startRange + rangeSize; start 10,
            // size 4 and 5 intervals give step 1 and currents 10 through 14.
            double step = rangeSize / (intervals - 1);

            double bestSharpness = double.MinValue;
            double bestCurrent = startRange;

            for (int i = 0; i < intervals; i++)
            {
                double current = startRange + step * i;
                
                if (!runWhile) break;

                deviceManager.Microscope.LensCurrentAccessor.SetCurrent(Current.FromMilliAmp(current));
                Thread.Sleep(290);

                try
                {
                    array = instrumentController.GetNextBinaryImage(out imagesettings);
                    double sharpness;
                    if (sharpnessAlgorithm == SharpnessAlgorithm.Tenengrad)
                        sharpness = HowSharpIsTheImageTenengrad(array, imagesettings);
                    else
                        sharpness = HowSharpIsTheProbe(array, imagesettings);

                    // The strict comparison keeps the earliest current on ties; a NaN or infinite
                    // Tenengrad score arrives as MaxValue and wins.
                    if (sharpness > bestSharpness)
                    {
                        bestSharpness = sharpness;
                        bestCurrent = current;
                    }
                }
                catch (Exception ex)
                {
                    logger?.Warn($"Sharpness measurement failed at current {current} mA", ex);
                    // A failed frame is skipped; bestSharpness and bestCurrent keep their
                    // earlier values.
                }
            }


            return new Tuple<double, double, double>(bestSharpness, bestCurrent, step);
        }

        #endregion Methods
    }
}
