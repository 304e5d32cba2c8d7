/*
 * Derives a lens calibration from a measurement: afmX and afmY span measuredPxX and measuredPxY
 * pixels. The pixel size is the mean of the two per-axis sizes, and the magnification is the
 * camera pixel size divided by it. The two values stay consistent, since a SynchRequired from
 * either one recomputes the other through SynchFromExtern.
 */
using Telvanex.Shared.Units;

namespace Telvanex.Actions
{
    class LensEditor
    {
        public LensEditor(double measuredPxX, double measuredPxY, Length afmX, Length afmY, Length cameraPixelSize)
        {
            MeasuredPxX = measuredPxX;
            MeasuredPxY = measuredPxY;
            CameraPixelSize = cameraPixelSize;

            // Example: afmX = 100 µm over 200 px gives 0.5 µm, and afmY = 100 µm over 250 px gives
            // 0.4 µm. The mean is 0.45 µm, so a 6.45 µm camera pixel gives magnification 14.33.
            var pxDimX = afmX / measuredPxX;
            var pxDimY = afmY / measuredPxY;
            var pxDim = (pxDimX + pxDimY) / 2;

            NewPixelSize = new QuantifiedValueLength("Pixel Size", pxDim);
            // A ratio that is not positive falls back to magnification 1.
            if (CameraPixelSize.ToMicrometer() / NewPixelSize.QuantifiedValue.ToMicrometer() > 0)
            {
                NewMagnification = new QuantifiedValueType<double>("Magnification", CameraPixelSize.ToMicrometer() / NewPixelSize.QuantifiedValue.ToMicrometer());
            }
            else
            {
                NewMagnification = new QuantifiedValueType<double>("Magnification", 1);
            }
            // Hooked up only after both values exist, since each handler reads the other.
            NewPixelSize.SynchRequired += OnPixelSizeChanged;
            NewMagnification.SynchRequired += OnMagnificatonChanged;
        }

        public double MeasuredPxX { get; }

        public double MeasuredPxY { get; }

        public Length CameraPixelSize { get; }

        public QuantifiedValueLength NewPixelSize { get; }
        public QuantifiedValueType<double> NewMagnification { get; }

        private void OnPixelSizeChanged(Length p)
        {
            // Example: a pixel size of 0.5 µm with a 6.45 µm camera pixel gives magnification
            // 12.9.
            NewMagnification.SynchFromExtern(CameraPixelSize.ToMicrometer() / NewPixelSize.QuantifiedValue.ToMicrometer());
        }

        private void OnMagnificatonChanged(double magnification)
        {
            // Rejects non-positive input before the pixel size is touched. The new size comes from
            // the current QuantifiedValue, not from the parameter.
            if (magnification <= 0)
                throw new System.Exception("The magnification you entered is not valid");
            NewPixelSize.SynchFromExtern(CameraPixelSize / NewMagnification.QuantifiedValue);
        }
    }


}
