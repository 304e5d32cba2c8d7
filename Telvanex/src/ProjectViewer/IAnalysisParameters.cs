/*
 * Exposes the project sensitivity and spring constant; either may be null.
 */
using Telvanex.Shared.Units;

namespace Telvanex.ProjectViewer
{
    public interface IAnalysisParameters
    {
        Sensitivity? ProjSensitivity { get; }
        SpringConstant? ProjSpringConst { get; }
    }
}
