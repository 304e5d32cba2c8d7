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

        public Sensitivity? ProjSensitivity { get; set; }

        public SpringConstant? ProjSpringConst { get; set; }

        public Frequency? ResonanceFrequency { get; set; }

        public double? QualityFactor { get; set; }

        public double? FitOffset { get; set; }
    }
}
