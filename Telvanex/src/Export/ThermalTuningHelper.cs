/*
 * Runs the curve-analysis library's thermal tuning on one sweep acquisition. The constructor loads
 * the sweep phase into a CurveAnalyzerWrapper and converts the cantilever and room settings into
 * SI tuning parameters, which every later call reuses with that wrapper. Callers must dispose the
 * helper to release the wrapper.
 */
using CurveAnalysisAPI;
using Telvanex.Shared.Data;
using Telvanex.Shared.Units;
using System;

namespace Telvanex.Export
{
  public class ThermalTuningHelper : IDisposable
  {
    #region Fields/Properties
    private bool disposed;
    private AcqCol acqCol;
    private readonly CurveAnalyzerWrapper wrapper;
    private readonly SharpTuningParameters tuningParams;

    public SpringConstant SpringConst;
    public Frequency ResonanceFreq;
    public double? QualityFactor;
    #endregion

    #region Constructor/Destructor
    public ThermalTuningHelper(AcqCol sweepdata, Length width, Length length, Temperature temperature, Pressure pressure, ProjectViewer.TuningEnvironment medium)
    {
      acqCol = sweepdata;
      wrapper = new CurveAnalyzerWrapper();

      wrapper.LoadFromSharpAndInitCpp(ProjectViewer.HelperFunctions.LoadSweepPhase(acqCol));
      // Any medium other than Air or Water maps to Vacuum.
      SharpTuningEnvironment tempMedium = SharpTuningEnvironment.Vacuum;
      if(medium == ProjectViewer.TuningEnvironment.Air) {
        tempMedium = SharpTuningEnvironment.Air;
      }
      if(medium == ProjectViewer.TuningEnvironment.Water) {
        tempMedium = SharpTuningEnvironment.Water;
      }
      // Values are converted to meters, kelvin and pascal, so 36 µm becomes 3.6e-5 m.
      tuningParams = new SharpTuningParameters(width.ToMeter(), length.ToMeter(), temperature.ToKelvin(), pressure.ToPascal(), tempMedium);
    }
    #endregion

    #region ThermalTuningHelpers
    /// <summary>
    /// Returns false and leaves all three public fields unchanged when no spring constant was
    /// found. On success, the frequency and quality factor are updated only when present, so values
    /// from an earlier call can remain.
    /// </summary>
    public bool ComputeSpringConstant()
    {
      BetaResult betaResult = wrapper.Thermal(tuningParams, ProjectViewer.PlotterStrings.Unit_Thermal_x, ProjectViewer.PlotterStrings.Unit_Thermal_y);

      if (betaResult.sharpMetaData.sharpSpringConstant == null)
      {
        return false;
      }

      SpringConst = SpringConstant.FromNewtonPerMeter((double)betaResult.sharpMetaData.sharpSpringConstant);
      if (betaResult.sharpMetaData.sharpResonantFreq != null)
      {
        ResonanceFreq = Frequency.FromHertz((double)betaResult.sharpMetaData.sharpResonantFreq);
      }
      if (betaResult.sharpMetaData.sharpQualityFactor != null)
      {
        QualityFactor = betaResult.sharpMetaData.sharpQualityFactor;
      }

      return true;
    }

    /// <summary>
    /// The three getters differ only in the two flags passed to GetThermal: (false, false) for
    /// samples, (true, false) for spectrum and (true, true) for the fit.
    /// </summary>
    public SharpPackage GetSamples()
    {
      return wrapper.GetThermal(tuningParams, false, false);
    }
    public SharpPackage GetSpectrum()
    {
      return wrapper.GetThermal(tuningParams, true, false);
    }
    public SharpPackage GetFit()
    {
      return wrapper.GetThermal(tuningParams, true, true);
    }

    /// <summary>
    /// Runs the thermal analysis again and subsamples its plot ranges to the requested pixel size.
    /// </summary>
    public BetaResult GetSampledData(uint pixelwidth, uint pixellength, CalcOptions option)
    {
      if (wrapper == null)
      {
        throw new NullReferenceException("Wrapper is uninitialized in GraphExportHelper.");
      }

      BetaResult result = wrapper.Thermal(tuningParams, ProjectViewer.PlotterStrings.Unit_Thermal_x, ProjectViewer.PlotterStrings.Unit_Thermal_y);

      return wrapper.SubSample(option, pixelwidth, pixellength, result.sharpPlotRangesList, ProjectViewer.PlotterStrings.Unit_Thermal_x, ProjectViewer.PlotterStrings.Unit_Thermal_y);
    }
    #endregion

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer passes false so it never touches the managed wrapper.
    /// </summary>
    ~ThermalTuningHelper()
    {
      Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
      // This early return makes repeated Dispose calls harmless.
      if (disposed)
        return;

      if (disposing)
      {
        // Dispose managed resources.
        wrapper?.Dispose();
      }

      // There are no unmanaged resources to release, but
      // if we add them, they need to be released here.
      disposed = true;
    }
  }
}
