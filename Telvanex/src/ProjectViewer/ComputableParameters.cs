using CurveAnalysisAPI;
using Telvanex.Shared.Units;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Analysis parameters of one presenter, with the values a thermal tuning found.
    /// </summary>
    public class ComputableParameters : IAnalysisParameters
    {
        public ComputableParameters()
        {
        }

        public ComputableParameters(IAnalysisParameters other)
        {
            ProjSensitivity = other?.ProjSensitivity;
            ProjSpringConst = other?.ProjSpringConst;
        }

        /// <summary>
        /// A copy of other with the values a thermal tuning fit produced; a value the fit did not
        /// produce keeps other's.
        /// </summary>
        public ComputableParameters(ComputableParameters other, SharpMetaData fit)
            : this(other)
        {
            ResonanceFrequency = fit.sharpResonantFreq.HasValue ? Frequency.FromHertz(fit.sharpResonantFreq.Value) : other.ResonanceFrequency;
            QualityFactor = fit.sharpQualityFactor ?? other.QualityFactor;
            ProjSpringConst = fit.sharpSpringConstant.HasValue ? SpringConstant.FromNewtonPerMeter(fit.sharpSpringConstant.Value) : other.ProjSpringConst;
            FitOffset = other.FitOffset;
        }

        public Sensitivity? ProjSensitivity { get; set; }

        public SpringConstant? ProjSpringConst { get; set; }

        public Frequency? ResonanceFrequency { get; set; }

        public double? QualityFactor { get; set; }

        public double? FitOffset { get; set; }
    }
}
