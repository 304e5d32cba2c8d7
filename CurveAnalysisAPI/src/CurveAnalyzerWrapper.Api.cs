namespace CurveAnalysisAPI
{
    /// <summary>
    /// The analysis calls of the wrapper. The work is done by <see cref="CurveEngine"/>; ranges of earlier calls
    /// stay in the shared result, one entry per unit pair.
    /// </summary>
    public partial class CurveAnalyzerWrapper
    {
        private List<SharpPhase> phases = new List<SharpPhase>();
        private ThermalAnalysis thermal;

        /// <summary>
        /// Frees the native blocks of a wrapper that was not disposed.
        /// </summary>
        ~CurveAnalyzerWrapper()
        {
            Dispose(false);
        }

        /// <summary>
        /// Hands over the recorded phases; all later calls analyse these.
        /// </summary>
        public void LoadFromSharpAndInitCpp(List<SharpPhase> sharpPhases)
        {
            phases = sharpPhases;
            thermal = null;
        }

        /// <summary>
        /// Analyses the force curve (sensitivity fit, offsets, adhesion with a spring constant) and records the
        /// plot range of the view the options name under the unit pair.
        /// </summary>
        public BetaResult Calculate(CalcOptions options, double? sensitivity = null, double? springConstant = null, string xUnit = null, string yUnit = null)
        {
            betaResult.sharpMetaData = CurveEngine.Analyse(phases, options, sensitivity, springConstant);
            if (xUnit != null && yUnit != null)
            {
                UpdateRangesNew(CurveEngine.Bounds(Curves(CurveEngine.ViewOf(options)), xUnit, yUnit), betaResult.sharpPlotRangesList);
            }
            return betaResult;
        }

        /// <summary>
        /// Scales the curves of the views the options name to a pxWidth x pxHeight area, within the range of the
        /// unit pair (the curves' own bounds where that range is missing or open), with their special points
        /// and, for the position-corrected view, the offset lines (pixel rows of the approach and retract offsets).
        /// </summary>
        public BetaResult SubSample(CalcOptions options, uint pxWidth, uint pxHeight, List<BetaPlotRanges> ranges, string xUnit, string yUnit)
        {
            betaResult.sharpSubSampledCurves = new SubSampledCurves();
            betaResult.sharpPoints = new List<SharpPoint>();
            foreach (CurveView view in CurveEngine.ViewsOf(options))
            {
                List<(SharpPhase, List<double>, List<double>)> curves = Curves(view);
                BetaPlotRanges range = GetRanges(ranges, xUnit, yUnit);
                if (!range.PlotXmin.HasValue || !range.PlotXmax.HasValue || !range.PlotYmin.HasValue || !range.PlotYmax.HasValue)
                {
                    range = CurveEngine.Bounds(curves, xUnit, yUnit);
                }
                CurveEngine.Target(betaResult.sharpSubSampledCurves, view).AddRange(curves.Select(c => CurveEngine.ToPixels(c, range, pxWidth, pxHeight, view)));
                betaResult.sharpPoints.AddRange(CurveEngine.Points(curves, view, thermal, betaResult.sharpMetaData, range, pxWidth, pxHeight));
                if (view == CurveView.Real && betaResult.sharpMetaData.sharpOffsetF.HasValue && betaResult.sharpMetaData.sharpOffsetB.HasValue)
                {
                    betaResult.sharpSubSampledCurves.SubSampOffsetF = (int)CurveEngine.Pixel(0.0, betaResult.sharpMetaData.sharpOffsetF.Value, range, pxWidth, pxHeight).y;
                    betaResult.sharpSubSampledCurves.SubSampOffsetB = (int)CurveEngine.Pixel(0.0, betaResult.sharpMetaData.sharpOffsetB.Value, range, pxWidth, pxHeight).y;
                }
            }
            return betaResult;
        }

        /// <summary>
        /// Amplitude spectra of the time views the options name, scaled like <see cref="SubSample"/>.
        /// </summary>
        public BetaResult SubSampleFourier(CalcOptions options, uint pxWidth, uint pxHeight, List<BetaPlotRanges> ranges, string xUnit, string yUnit)
        {
            betaResult.sharpSubSampledFourier = new SubSampledCurves();
            foreach (CurveView view in CurveEngine.ViewsOf(options).Where(v => v == CurveView.TimeZ || v == CurveView.TimeV))
            {
                List<(SharpPhase, List<double>, List<double>)> curves = CurveEngine.Fourier(phases, view);
                BetaPlotRanges range = GetRanges(ranges, xUnit, yUnit);
                if (!range.PlotXmin.HasValue || !range.PlotXmax.HasValue || !range.PlotYmin.HasValue || !range.PlotYmax.HasValue)
                {
                    range = CurveEngine.Bounds(curves, xUnit, yUnit);
                }
                CurveEngine.Target(betaResult.sharpSubSampledFourier, view).AddRange(curves.Select(c => CurveEngine.ToPixels(c, range, pxWidth, pxHeight, view)));
            }
            return betaResult;
        }

        /// <summary>
        /// Bounds of the amplitude spectra of the time views the options name, under the given unit pair.
        /// </summary>
        public List<BetaPlotRanges> FourierRanges(CalcOptions options, string xUnit, string yUnit)
        {
            return CurveEngine.ViewsOf(options).Where(v => v == CurveView.TimeZ || v == CurveView.TimeV)
                .Select(v => CurveEngine.Bounds(CurveEngine.Fourier(phases, v), xUnit, yUnit)).ToList();
        }

        /// <summary>
        /// Thermal tuning: spectra, resonance fit and spring constant; records the range of the averaged spectrum.
        /// </summary>
        public BetaResult Thermal(SharpTuningParameters parameters, string xUnit, string yUnit)
        {
            thermal = CurveEngine.Thermal(phases, parameters);
            betaResult.sharpMetaData = thermal.Meta;
            UpdateRangesNew(CurveEngine.Bounds(Curves(CurveView.Sweep), xUnit, yUnit), betaResult.sharpPlotRangesList);
            return betaResult;
        }

        /// <summary>
        /// The recorded samples, with their spectra and with the fit and its values when asked for.
        /// </summary>
        public SharpPackage GetThermal(SharpTuningParameters parameters, bool spectrum, bool fit)
        {
            thermal = CurveEngine.Thermal(phases, parameters);
            SharpPackage package = new SharpPackage();
            package.sharpPhaseList.SharpThermalRaw.AddRange(phases);
            if (spectrum)
            {
                package.sharpPhaseList.SharpThermalSpectrum.AddRange(thermal.Spectra);
            }
            if (fit)
            {
                package.sharpPhaseList.SharpThermalFit.Add(thermal.Fit);
                package.sharpMetaData = thermal.Meta;
            }
            return package;
        }

        /// <summary>
        /// Spectroscopy curves for export with the values of <see cref="Calculate"/>: Psi the recorded phases;
        /// Force the position-corrected height against the deflection (m, m); Adhesion against the force (m, N).
        /// </summary>
        public SharpPackage GetData(CalcOptions options, double? sensitivity = null, double? springConstant = null)
        {
            SharpPackage package = new SharpPackage { sharpMetaData = CurveEngine.Analyse(phases, options, sensitivity, springConstant) };
            package.sharpPhaseList.SharpSpec.AddRange(CurveEngine.Spec(phases, options, package.sharpMetaData, springConstant));
            return package;
        }

        private List<(SharpPhase, List<double>, List<double>)> Curves(CurveView view)
        {
            return CurveEngine.Curves(phases, view, thermal, betaResult.sharpMetaData);
        }
    }
}
