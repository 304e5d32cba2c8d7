namespace CurveAnalysisAPI
{
    /// <summary>
    /// Options of one analysis call; several may be combined.
    /// </summary>
    [Flags]
    public enum CalcOptions
    {
        None = 0,
        Sens = 0x1,
        PlotCurve = 0x2,
        Preview = 0x4,
        TimeZForces = 0x8,
        TimeVDeflection = 0x10,
        Sweeping = 0x20,
        Psi = 0x40,
        Force = 0x80,
        Adhesion = 0x100,
        NoiseCorrect = 0x200,
        SubSampZ = 0x400,
        SubSampV = 0x800,
        SubSampRaw = 0x1000,
        SubSampReal = 0x2000,
        SubSampRoll = 0x4000
    }

    public enum SharpTuningEnvironment
    {
        None,
        Air,
        Water,
        Vacuum
    }

    /// <summary>
    /// One acquisition phase: time t, height x and deflection y with their sampling rates.
    /// </summary>
    public class SharpPhase
    {
        public string phaseName;
        public string description;
        public string refinement;
        public double sampRateT;
        public double sampRateX;
        public double sampRateY;
        public List<double> tValues = new List<double>();
        public List<double> xValues = new List<double>();
        public List<double> yValues = new List<double>();
    }

    /// <summary>
    /// A special point of a curve, in data units and in pixels.
    /// </summary>
    public class SharpPoint
    {
        public double Xreal;
        public double Yreal;
        public int index;
        public int pixelXraw;
        public int pixelYraw;
        public int pixelXreal;
        public int pixelYreal;
        public bool initialized;
        public bool successfullyDetermined;
        public string name;
        public string description;
        public string context;
    }

    /// <summary>
    /// Values found by the analysis, in SI units; null where not found.
    /// </summary>
    public class SharpMetaData
    {
        public double? sharpSensitivity;
        public double? sharpAdhesionForce;
        public double? sharpAdhesionInterval;
        public double? sharpAdhesionEnergy;
        public double? sharpElasticitiesF;
        public double? sharpElasticitiesB;
        public double? sharpOffsetF;
        public double? sharpOffsetB;
        public double? sharpResonantFreq;
        public double? sharpQualityFactor;
        public double? sharpSpringConstant;
    }

    /// <summary>
    /// Curves scaled to pixels, one list per kind of view.
    /// </summary>
    public class SubSampledCurves
    {
        public List<SharpPhase> SubSampRaw = new List<SharpPhase>();
        public List<SharpPhase> SubSampRoll = new List<SharpPhase>();
        public List<SharpPhase> SubSampReal = new List<SharpPhase>();
        public List<SharpPhase> SubSampSens = new List<SharpPhase>();
        public List<SharpPhase> SubSampTimeZ = new List<SharpPhase>();
        public List<SharpPhase> SubSampTimeV = new List<SharpPhase>();
        public List<SharpPhase> SubSampSweep = new List<SharpPhase>();
        public List<SharpPhase> SubSampDebug = new List<SharpPhase>();
        public int? SubSampOffsetF;
        public int? SubSampOffsetB;
    }

    public class BetaResult
    {
        public List<BetaPlotRanges> sharpPlotRangesList = new List<BetaPlotRanges>();
        public SharpMetaData sharpMetaData = new SharpMetaData();
        public List<SharpPoint> sharpPoints = new List<SharpPoint>();
        public SubSampledCurves sharpSubSampledCurves = new SubSampledCurves();
        public SubSampledCurves sharpSubSampledFourier = new SubSampledCurves();
    }

    /// <summary>
    /// Plot bounds of one unit pair; a null bound is not known yet.
    /// </summary>
    public class BetaPlotRanges
    {
        public double? PlotXmin;
        public double? PlotXmax;
        public double? PlotYmin;
        public double? PlotYmax;
        public string xUnit;
        public string yUnit;

        public BetaPlotRanges(string xunit, string yunit)
        {
            xUnit = xunit;
            yUnit = yunit;
        }

        public BetaPlotRanges(double? xmin, double? xmax, double? ymin, double? ymax, string xunit, string yunit)
        {
            PlotXmin = xmin;
            PlotXmax = xmax;
            PlotYmin = ymin;
            PlotYmax = ymax;
            xUnit = xunit;
            yUnit = yunit;
        }
    }

    /// <summary>
    /// Thermal tuning phases (the recorded samples, their spectra and the resonance fit) and spectroscopy curves.
    /// </summary>
    public class SharpPhaseList
    {
        public List<SharpPhase> SharpThermalRaw = new List<SharpPhase>();
        public List<SharpPhase> SharpThermalSpectrum = new List<SharpPhase>();
        public List<SharpPhase> SharpThermalFit = new List<SharpPhase>();
        public List<SharpPhase> SharpSpec = new List<SharpPhase>();
    }

    public class SharpPackage
    {
        public SharpMetaData sharpMetaData = new SharpMetaData();
        public SharpPhaseList sharpPhaseList = new SharpPhaseList();
    }

    /// <summary>
    /// Cantilever and medium for thermal tuning, in SI units (m, K, Pa).
    /// </summary>
    public class SharpTuningParameters
    {
        public readonly double width;
        public readonly double length;
        public readonly double temperature;
        public readonly double pressure;
        public readonly SharpTuningEnvironment environment;

        public SharpTuningParameters(double width, double length, double temperature, double pressure, SharpTuningEnvironment environment)
        {
            this.width = width;
            this.length = length;
            this.temperature = temperature;
            this.pressure = pressure;
            this.environment = environment;
        }
    }

    /// <summary>
    /// Kept because the wrapper's constructor makes one; the managed stand-in needs no conversions.
    /// </summary>
    internal class APIConverters
    {
    }
}
