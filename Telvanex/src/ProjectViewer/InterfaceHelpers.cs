/*
 * Extension that turns cantilever properties into tuning parameters for the curve analysis
 * library, passing width and length through ToMeter, temperature through ToKelvin and pressure
 * through ToPascal.
 */
using CurveAnalysisAPI;
using System;

namespace Telvanex.ProjectViewer
{
    internal static class InterfaceHelpers
    {
        internal static SharpTuningParameters ConvertParameters(this ICantileverProperties props)
        {
            if (props is null)
            {
                throw new ArgumentException("ICantileverProperties is null in TuningParameters conversion.");
            }

            // Only air and water map to a tuning environment; any other medium stays None and is
            // rejected below, as is a missing width, length, temperature or pressure.
            SharpTuningEnvironment tuningenv = SharpTuningEnvironment.None;
            if (props.Medium == TuningEnvironment.Air) tuningenv = SharpTuningEnvironment.Air;
            if (props.Medium == TuningEnvironment.Water) tuningenv = SharpTuningEnvironment.Water;

            if (!props.CantileverWidth.HasValue
                || !props.CantileverLength.HasValue
                || !props.RoomTemperature.HasValue
                || !props.RoomPressure.HasValue
                || tuningenv == SharpTuningEnvironment.None)
            {
                throw new ArgumentException("Invalid arguments passed to TuningParameters in CurvePlotter.");
            }

            return new SharpTuningParameters(
                props.CantileverWidth.Value.ToMeter(),
                props.CantileverLength.Value.ToMeter(),
                props.RoomTemperature.Value.ToKelvin(),
                props.RoomPressure.Value.ToPascal(),
                tuningenv);
        }
    }
}
