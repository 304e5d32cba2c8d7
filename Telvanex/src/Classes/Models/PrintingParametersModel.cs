/*
 * Carries printing parameters as settable fields and properties with no behaviour of its own;
 * every numeric setting other than VersionNumber is nullable, so a model can leave any of them
 * without a value.
 */
using Telvanex.Shared.Units;

namespace Telvanex.Classes.Models
{
    public class PrintingParametersModel
    {
        public PrintingParametersModel() { }

        /// <summary>
        /// A public field rather than a property, starting at 2 for each new instance.
        /// </summary>
        public int VersionNumber = 2;

        // general moves
        public double? ApproachDetectionThreshold { get; set; }
        public double? InitialApproachSpeed { get; set; }
        public double? PrintRetractDistance { get; set; }
        public double? SafetyRetractDistance { get; set; }

        // standard and idle window, standard threshold and window for printing
        public byte? DetectionWindowStandardSize { get; set; }
        /// <summary>
        /// Byte-typed like the standard window size, so both window sizes range from 0 to 255 when
        /// set.
        /// </summary>
        public byte? DetectionWindowStandardIdleSize { get; set; }
        public double? VoxelRetractHeight { get; set; }

        public double? DetectionThresholdStandard { get; set; }
        public double? DetectionThresholdStandardIdle { get; set; }

        public double? DetectionThresholdSensitive { get; set; } 
        public double? DetectionThresholdSensitiveMin { get; set; }
        public double? DetectionThresholdSensitiveMax { get; set; }

        public ushort? TriggerEstimate { get; set; }
        /// <summary>
        /// The byte type limits this setting to 0 through 255 when set.
        /// </summary>
        public byte? MuteAfterStageMotion { get; set; }
        public double? WaitTimeBeforeApproach { get; set; } 

        public double? InitialRetractDistance { get; set; }  // retract height to after approach, before first timeout detection

        // Timeout before probe retraction
        public double? TimeoutDuration { get; set; }
        /// <summary>
        /// Free text, unlike the numeric timeout settings; the model puts no limit on its value.
        /// </summary>
        public string TimeoutAction { get; set; }

        // Tip Breathing
        public double? TipBreathingNegativePressure { get; set; }
        public double? TipBreathingPositivePressure { get; set; }
        public double? TipBreathingNegativePressureHoldTime { get; set; }
        public double? TipBreathingPositivePressureHoldTime { get; set; } 
        /// <summary>
        /// The three breathing limits are unsigned, so they cannot hold negative counts.
        /// </summary>
        public uint? TipBreathingMaxPerProbe { get; set; }
        public uint? TipBreathingMaxConsecutive { get; set; }
        public uint? TipBreathingMaxPerPrintList { get; set; }
        public string? TipBreathingTimeOutAction { get; set; } 
        public double? TipBreathingTimeoutDuration { get; set; } 
        /// <summary>
        /// Not nullable, so it is false unless assigned.
        /// </summary>
        public bool IsActionJob { get; set; }

        public double? WaitMilliseconds { get; set; }
        public string TargetWellName { get; set; }
        public double? TemperatureTargetValue { get; set; }

        public string ProbeOffsetMeasurementTargetWellName { get; set; }
        /// <summary>
        /// Point2D comes from Telvanex.Shared.Units.
        /// </summary>
        public Point2D SCTargetPositionChamberSnapshot { get; set; } //target position in chamber snapshot for SC Board

    }
}
