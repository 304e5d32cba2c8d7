/*
 * Declares the settings contract of the stage controller, combining driver settings, quick
 * settings and preset support. The setpoint, the two gains and the maintenance mode are get-only
 * quantified values, while the plate holder level and the four 2D offsets can also be assigned.
 */
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Devices
{
    /// <summary>
    /// Settings of the stage controller (bot): calibration offsets, regulation gains and the
    /// illumination quick setting.
    /// </summary>
    public interface IBotSettings : IDriverSettings, IHaveQuickSettings, IPresetSupport
    {
        /// <summary>
        /// Gives the two values that MaintenanceMode can take.
        /// </summary>
        public enum DisableEnableEnum
        {
            Disable,
            Enable
        }

        QuantifiedValueDeflection DefaultSetpoint { get; }

        QuantifiedValueT<double> PGainF { get; }

        QuantifiedValueT<double> IGainF { get; }

        QuantifiedEnumNames<DisableEnableEnum> MaintenanceMode { get; }

        Length PlateHolderLevel { get; set; }

        Vector2D BottomCameraOffset { get; set; }

        Vector2D TopCameraOffset { get; set; }

        Vector2D ProbeOffset { get; set; }

        Vector2D SubstrateCoordinateOffset { get; set; }

        QuickSetting QuickIllumination { get; }
    }
}
