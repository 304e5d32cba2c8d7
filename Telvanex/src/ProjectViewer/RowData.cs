namespace Telvanex.ProjectViewer
{
    #region Using directives.
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using CurveAnalysisAPI;
    using Telvanex.Shared.Data;
    using Telvanex.Shared.Units;
    #endregion

    /// <summary>
    /// Class for representing the content of a row-dependent collection of AcqPoint.
    /// </summary>
    public class RowData : INotifyPropertyChanged
    {
        #region Events.

        /// <summary>
        /// Implementation of the event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// The visibility of the Bmp.
        /// </summary>
        private Visibility showBmp;

        /// <summary>
        /// Gets or sets the visibility of the Bmp.
        /// </summary>
        public Visibility ShowBmp
        {
            get { return this.showBmp; }

            set
            {
                // The setter raises PropertyChanged on every assignment, even when the value is
                // unchanged, so the preview visibility binding is refreshed each time.
                this.showBmp = value;
                this.Notify(nameof(this.ShowBmp));
            }
        }

        /// <summary>
        /// Enables CheckedBox binding.
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Gets the id (index plus one) of the curve.
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// Gets the acquired curve data.
        /// </summary>
        public AcqCol CurveData { get; }

        /// <summary>
        /// Gets or sets the sensitivity used for analysis.
        /// </summary>
        public Sensitivity? DisplayedSensitivity { get; private set; }

        /// <summary>
        /// Gets or sets the adhesive energy value.
        /// </summary>
        public Energy? AdhesionEnergy { get; private set; }

        /// <summary>
        /// Gets or sets the adhesive interval value.
        /// </summary>
        public Length? AdhesionInterval { get; private set; }

        /// <summary>
        /// Gets or sets the adhesive force value.
        /// </summary>
        public Force? AdhesionForce { get; private set; }

        /// <summary>
        /// Gets or sets the offset for the forward part of the curve.
        /// </summary>
        public double? OffsetF { get; private set; }

        /// <summary>
        /// Gets or sets the offset for the backward part of the curve.
        /// </summary>
        public double? OffsetB { get; private set; }

        /// <summary>
        /// Gets or sets the elasticity for the forward part of the curve.
        /// </summary>
        public double? ElasticityF { get; private set; }

        /// <summary>
        /// Gets or sets the elasticity for the backward part of the curve.
        /// </summary>
        public double? ElasticityB { get; private set; }

        /// <summary>
        /// Gets or sets the ImageSource.
        /// </summary>
        public ImageSource CurvePreviewIcon { get; private set; }

        /// <summary>
        /// Gets or sets the Bmp width.
        /// </summary>
        public double PixelWidth { get; private set; }

        /// <summary>
        /// Gets or sets the Bmp height.
        /// </summary>
        public double PixelHeight { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RowData"/> class.
        /// Creates a row with id + 1.
        /// </summary>
        /// <param name="id">The value for the row index.</param>
        /// <param name="data">The data for the row.</param>
        internal RowData(int id, AcqCol data)
        {
            this.Id = id;
            this.CurveData = data;
            // Rows start with their check box set.
            this.IsSelected = true;
        }

        /// <summary>
        /// Implementation of the notification.
        /// </summary>
        /// <param name="propertyName">
        /// The name parameter [optional].
        /// </param>
        private void Notify([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the event field is null and nothing is raised.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The string representation of an object instance. Refer to
        /// https://stackoverflow.com/questions/11032928/differentiate-object-signature-hashcode-based-on-reference-vs-value
        /// </summary>
        /// <returns>
        /// The string representation of an object instance.
        /// </returns>
        public override string ToString()
        {
            // RowData does not override GetHashCode, so this gives the default per-instance hash.
            // Two rows with equal content still produce different strings.
            return this.GetHashCode().ToString();
        }

        /// <summary>
        /// Class for representing initializing the row data.
        /// </summary>
        public class RDInitializer : INotifyPropertyChanged
        {
            /// <summary>
            /// Implementation of the event.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Value to store the stride.
            /// </summary>
            private readonly int stride;

            /// <summary>
            /// Value to store the byte length.
            /// </summary>
            private readonly int colorBytes;

            // Canvas Dimensions
            // bpp = 32
            // bytes per pixel = 4
            // 16 pixels = 64 bytes
            // 8 pixels = 32 bytes
            // Alternatively, 35 pixels = 140 bytes
            /// <summary>
            /// PixelHeight definition.
            /// </summary>
            private const int PixelHeight = 80;

            /// <summary>
            /// PixelWidth definition.
            /// </summary>
            private const int PixelWidth = 140;
            #region ctor.

            /// <summary>
            /// Initializes a new instance of the <see cref="RDInitializer"/> class.
            /// </summary>
            public RDInitializer()
            {
                // Bytes per row: 32 / 8 = 4 bytes per pixel, times 140 pixels = 560. Rows have no
                // padding, so the preview buffer is 80 * 560 = 44800 bytes.
                this.stride = PixelFormats.Bgr32.BitsPerPixel / 8 * PixelWidth;
                this.colorBytes = PixelFormats.Bgr32.BitsPerPixel / 8;
            }
            #endregion

            #region methods

            // ------------- Color handling and conversion ------------------

            /// <summary>
            /// Enables the display of the curve within the bmp file.
            /// </summary>
            /// <param name="phases">
            /// The value for the phases.
            /// </param>
            /// <param name="data">
            /// The data value.
            /// </param>
            /// <param name="phaseSelector">
            /// The value for determining the phase component.
            /// </param>
            /// <param name="option">
            /// The value for the calculation option.
            /// </param>
            /// <param name="colorbytes">
            /// The value for colorbytes.
            /// </param>
            /// <param name="stride">
            /// The value for the stride.
            /// </param>
            /// <param name="pixelwidth">
            /// The value for the pixel width.
            /// </param>
            /// <param name="pixelheight">
            /// The value for the pixel height.
            /// </param>
            private static void Bmp_DrawPhase(System.Collections.Generic.List<SharpPhase> phases, byte[] data, PhaseComponent phaseSelector, CalcOptions option, int colorbytes, int stride, int pixelwidth, int pixelheight)
            {
                // Plots each phase as single pixels, with no lines joining the samples. The point
                // list is reused across phases and cleared for each one.
                System.Collections.Generic.List<Point> curve = new ();
                foreach (SharpPhase phase in phases)
                {
                    // Only the three exact two-flag combinations below are handled. Any other
                    // selector leaves the point list empty, and the phase draws nothing.
                    curve.Clear();

                    // x(t) or v(t); varying colors
                    if (phaseSelector == (PhaseComponent.tValues | PhaseComponent.xValues))
                    {
                        // Pairs samples up to the shorter of the two lists. Unequal lengths drop
                        // the surplus samples instead of indexing past the end.
                        for (int i = 0; i < System.Math.Min(phase.tValues.Count, phase.xValues.Count); i++)
                        {
                            curve.Add(new Point(phase.tValues[i], phase.xValues[i]));
                        }
                    }
                    else if (phaseSelector == (PhaseComponent.tValues | PhaseComponent.yValues))
                    {
                        for (int i = 0; i < System.Math.Min(phase.tValues.Count, phase.yValues.Count); i++)
                        {
                            curve.Add(new Point(phase.tValues[i], phase.yValues[i]));
                        }
                    }
                    else if (phaseSelector == (PhaseComponent.xValues | PhaseComponent.yValues))
                    {
                        for (int i = 0; i < System.Math.Min(phase.xValues.Count, phase.yValues.Count); i++)
                        {
                            curve.Add(new Point(phase.xValues[i], phase.yValues[i]));
                        }
                    }

                    // The colour is picked once per phase, so all points of a phase share one
                    // colour.
                    System.Windows.Media.Color color = Bmp_ColorConvertor(phase.phaseName, option);
                    foreach (Point p in curve)
                    {
                        // Points outside the 140 x 80 canvas are skipped. This keeps the byte
                        // index from ToBitmapPoint inside the buffer.
                        if (p.X >= 0 && p.X < pixelwidth && p.Y >= 0 && p.Y < pixelheight)
                        {
                            Bmp_Draw(p, color, data, colorbytes, stride, pixelwidth, pixelheight);
                        }
                    }
                }
            }

            /// <summary>
            /// Defines the color specifications.
            /// </summary>
            /// <param name="phaseName">
            /// The value for the phase name.
            /// </param>
            /// <param name="option">
            /// The value for the calculation option.
            /// </param>
            /// <returns>
            /// The <see cref="System.Windows.Media.Color"/> value for the color.
            /// </returns>
            private static System.Windows.Media.Color Bmp_ColorConvertor(string phaseName, CalcOptions option)
            {
                byte a;
                byte r;
                byte g;
                byte b;

                // Base colours per option. Every channel lies in 20..235, so the 20 step below
                // stays within a byte: 235 + 20 = 255 and 20 - 20 = 0. A base outside that range
                // would wrap in an unchecked context and throw in a checked one.
                if (option == CalcOptions.TimeZForces)
                {
                    a = 255;
                    r = 20;
                    g = 235;
                    b = 100;
                }
                else if (option == CalcOptions.TimeVDeflection)
                {
                    a = 255;
                    r = 235;
                    g = 200;
                    b = 20;
                }
                else
                {
                    a = 255;
                    r = 235;
                    g = 235;
                    b = 20;
                }

                // Forward phases are drawn 20 brighter and backward phases 20 darker on all three
                // channels. Other phase names keep the base colour. Example: for TimeZForces,
                // forward gives RGB (40, 255, 120) and backward gives (0, 215, 80).
                if (phaseName == TagDefinitions.Phase_Fwd)
                {
                    r += 20;
                    b += 20;
                    g += 20;
                }
                else if (phaseName == TagDefinitions.Phase_Bwd)
                {
                    r -= 20;
                    b -= 20;
                    g -= 20;
                }

                return System.Windows.Media.Color.FromArgb(a, r, g, b);
            }

            /// <summary>
            /// Defines the possibility to draw the bmp file.
            /// </summary>
            /// <param name="p">
            /// The P value as <see cref="Point"/>.
            /// </param>
            /// <param name="c">
            /// The C value as <see cref="System.Windows.Media.Color"/>.
            /// </param>
            /// <param name="data">
            /// The data value.
            /// </param>
            /// <param name="colorbytes">
            /// The value for colorbytes.
            /// </param>
            /// <param name="stride">
            /// The value for the stride.
            /// </param>
            /// <param name="pixelwidth">
            /// The value for the pixel width.
            /// </param>
            /// <param name="pixelheight">
            /// The value for the pixel height.
            /// </param>
            private static void Bmp_Draw(Point p, System.Windows.Media.Color c, byte[] data, int colorbytes, int stride, int pixelwidth, int pixelheight)
            {
                // This method does not check bounds; the point must already lie inside the canvas.
                int loc = ToBitmapPoint(p, colorbytes, stride, pixelwidth, pixelheight);
                // The byte order B, G, R, A is the in-memory layout of a 32-bit Bgr32 or Bgra32
                // pixel.
                data[loc] = c.B;
                data[loc + 1] = c.G;
                data[loc + 2] = c.R;
                data[loc + 3] = c.A;
            }

            /// <summary>
            /// Converts a given point to a viable points and calculates the index.
            /// </summary>
            /// <param name="pt">
            /// The point that needs to be converted.
            /// </param>
            /// <param name="colorbytes">
            /// The value for colorbytes.
            /// </param>
            /// <param name="stride">
            /// The value for the stride.
            /// </param>
            /// <param name="pixelwidth">
            /// The value for the pixel width.
            /// </param>
            /// <param name="pixelheight">
            /// The value for the pixel height.
            /// </param>
            /// <returns>The converted point.</returns>
            private static int ToBitmapPoint(System.Windows.Point pt, int colorbytes, int stride, int pixelwidth, int pixelheight)
            {
                // Bitmap rows run top to bottom while y grows upward, hence the flip. Example: x =
                // 10, y = 0 lands on the bottom row at 4 * 10 + 560 * 79 = 44280. Each coordinate
                // is truncated to its whole pixel before the index is formed.
                return (colorbytes * (int)pt.X) + (stride * ((pixelheight - 1) - (int)pt.Y));
            }

            /// <summary>
            /// Defines the Background of the bmp file.
            /// </summary>
            /// <param name="pixels">
            /// The pixel value.
            /// </param>
            /// <param name="pixelwidth">
            /// The value for the pixel width.
            /// </param>
            /// <param name="pixelheight">
            /// The value for the pixel height.
            /// </param>
            private static void Bmp_DrawBgnd(byte[] pixels, int pixelwidth, int pixelheight)
            {
                // Opaque black (alpha 255), so pixels that no curve reaches stay opaque in the
                // Bgra32 bitmap.
                System.Windows.Media.Color c = System.Windows.Media.Colors.Black;

                // Uses a fixed 4 bytes per pixel and no row padding, which matches the 560-byte
                // stride. The 140 * 80 = 11200 pixels fill all 44800 bytes.
                for (int i = 0; i < (pixelheight * pixelwidth); i++)
                {
                    pixels[4 * i] = c.B;
                    pixels[(4 * i) + 1] = c.G;
                    pixels[(4 * i) + 2] = c.R;
                    pixels[(4 * i) + 3] = c.A;
                }
            }

            // ------------ Initializes rowdata -----------------------------------

            /// <summary>
            /// Initializes the variables with their values.
            /// </summary>
            /// <param name="sharpmetadata">
            /// The value parameter for the sharp metadata.
            /// </param>
            /// <param name="rowdata">
            /// The value parameter for the row data.
            /// </param>
            private static void InitMetaData(SharpMetaData sharpmetadata, RowData rowdata)
            {
                // The four unit values are set only when present. A missing value leaves the
                // property as it was, which is null on a new row.
                if (sharpmetadata.sharpSensitivity.HasValue)
                {
                    rowdata.DisplayedSensitivity = Sensitivity.FromSI((double)sharpmetadata.sharpSensitivity);
                }

                if (sharpmetadata.sharpAdhesionForce.HasValue)
                {
                    rowdata.AdhesionForce = Force.FromNewton((double)sharpmetadata.sharpAdhesionForce);
                }

                if (sharpmetadata.sharpAdhesionInterval.HasValue)
                {
                    rowdata.AdhesionInterval = Length.FromMeter((double)sharpmetadata.sharpAdhesionInterval);
                }

                if (sharpmetadata.sharpAdhesionEnergy.HasValue)
                {
                    rowdata.AdhesionEnergy = Energy.FromJoule((double)sharpmetadata.sharpAdhesionEnergy);
                }

                // Elasticities and offsets are copied as nullable doubles, so a missing value does
                // overwrite with null.
                rowdata.ElasticityF = sharpmetadata.sharpElasticitiesF;
                rowdata.ElasticityB = sharpmetadata.sharpElasticitiesB;
                rowdata.OffsetF = sharpmetadata.sharpOffsetF;
                rowdata.OffsetB = sharpmetadata.sharpOffsetB;
            }

            /// <summary>
            /// For initializing the bmp with given values.
            /// </summary>
            /// <param name="rowdata">
            /// The value parameter for the row data.
            /// </param>
            /// <param name="curvepreview">
            /// The value for the curve preview.
            /// </param>
            /// <param name="pixelwidth">
            /// The value for the pixel width.
            /// </param>
            /// <param name="pixelheight">
            /// The value for the pixel height.
            /// </param>
            /// <param name="bmpvisibility">
            /// The value for the bmp visibility.
            /// </param>
            private static void InitBmpPreview(RowData rowdata, ImageSource curvepreview, int pixelwidth, int pixelheight, Visibility bmpvisibility)
            {
                // The icon and pixel sizes are assigned before ShowBmp. ShowBmp's setter is the
                // only one here that raises the row's PropertyChanged.
                rowdata.CurvePreviewIcon = curvepreview;
                rowdata.PixelWidth = pixelwidth;
                rowdata.PixelHeight = pixelheight;
                rowdata.ShowBmp = bmpvisibility;
            }

            // ------------- Creates RowData ---------------------------

            /// <summary>
            /// Creates the row data with the given input.
            /// </summary>
            /// <param name="acqcol">
            /// The value parameter for the acq col.
            /// </param>
            /// <param name="options">
            /// The value parameter for the calculation options.
            /// </param>
            /// <param name="analysisparams">
            /// The value parameter for the analysis parameters.
            /// </param>
            /// <param name="rowdata">
            /// The value parameter for the row data.
            /// </param>
            public void InitRowData(AcqCol acqcol, CalcOptions options, IAnalysisParameters analysisparams, RowData rowdata)
            {
                // LoadTXYPhase sets this through ref. Only triggered recordings get analysis
                // results.
                bool istriggered = false;

                // always call the tooltip bmp with stride, so we have to reset it.
                byte[] pixels = new byte[PixelHeight * this.stride];
                // The canvas is cleared to black before any curve is drawn; drawing then
                // overwrites only the pixels it hits.
                Bmp_DrawBgnd(pixels, PixelWidth, PixelHeight);

                BetaResult result = new ();

                // The wrapper is disposed at the end of this block, so every Calculate and
                // SubSample call must happen inside it.
                using (CurveAnalyzerWrapper wrapper = new ())
                {
                    wrapper.LoadFromSharpAndInitCpp(HelperFunctions.LoadTXYPhase(acqcol, ref istriggered));

                    double? projectsensitivity = analysisparams.ProjSensitivity.ToNullableDbl();
                    double? projectspringconst = analysisparams.ProjSpringConst.ToNullableDbl();

                    if (istriggered)
                    {
                        // Uses the caller's options and force units. The row's metadata comes from
                        // this call alone. For untriggered recordings the metadata properties are
                        // left unchanged.
                        result = wrapper.Calculate(options, projectsensitivity, projectspringconst, PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y);

                        InitMetaData(result.sharpMetaData, rowdata);
                    }

                    //// Inizialize the preview bmp
                    // draw t, z
                    options = CalcOptions.TimeZForces;
                    // The caller's options are overwritten from here on. The preview always shows
                    // time-z first and then time-deflection, whatever was requested above.
                    result = wrapper.Calculate(options, projectsensitivity, projectspringconst, PlotterStrings.Unit_Time_x, PlotterStrings.Unit_TimeZ_y);
                    // SubSample takes the plot ranges from the Calculate result just before it, so
                    // the two calls must stay in this order. It also receives the canvas size.
                    result = wrapper.SubSample(options, PixelWidth, PixelHeight, result.sharpPlotRangesList, PlotterStrings.Unit_Time_x, PlotterStrings.Unit_TimeZ_y);

                    // Drawn first, so where the curves overlap, the deflection curve drawn next
                    // overwrites it.
                    Bmp_DrawPhase(result.sharpSubSampledCurves.SubSampTimeZ, pixels, PhaseComponent.tValues | PhaseComponent.xValues, options, this.colorBytes, this.stride, PixelWidth, PixelHeight);

                    // Draw t, v(z)
                    options = CalcOptions.TimeVDeflection;
                    result = wrapper.Calculate(options, projectsensitivity, projectspringconst, PlotterStrings.Unit_Time_x, PlotterStrings.Unit_TimeV_y);
                    result = wrapper.SubSample(options, PixelWidth, PixelHeight, result.sharpPlotRangesList, PlotterStrings.Unit_Time_x, PlotterStrings.Unit_TimeV_y);

                    Bmp_DrawPhase(result.sharpSubSampledCurves.SubSampTimeV, pixels, PhaseComponent.tValues | PhaseComponent.yValues, options, this.colorBytes, this.stride, PixelWidth, PixelHeight);
                }

                // The format is Bgra32 while the stride comes from Bgr32. Both are 32 bits per
                // pixel, so the 560-byte stride fits either. At 96 dpi one pixel equals one
                // device-independent unit.
                WriteableBitmap imagesource = new (PixelWidth, PixelHeight, 96, 96, PixelFormats.Bgra32, null);
                imagesource.WritePixels(new System.Windows.Int32Rect(0, 0, PixelWidth, PixelHeight), pixels, this.stride, 0);
                // A frozen bitmap is immutable and can be used from threads other than the one
                // that created it.
                if (imagesource.CanFreeze)
                {
                    imagesource.Freeze();
                }

                // Visibility is set last, through ShowBmp, which raises the row's change
                // notification.
                InitBmpPreview(rowdata, imagesource, PixelWidth, PixelHeight, Visibility.Visible);

                // An empty property name tells WPF bindings that all properties of this
                // initializer have changed.
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
            #endregion
        }
    }
}
