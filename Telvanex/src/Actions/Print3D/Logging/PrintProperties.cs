/*
 * Holds the settings and readings of one print as settable properties for the properties log.
 * PropertiesLogFile.Write reads every public property by reflection and writes one "name,value"
 * line each, so adding, renaming or removing a property here changes the log's lines with no other
 * edit. Values pass through Convert.ToString with the invariant culture, so a string left null
 * gives an empty value.
 */
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// The parameters and circumstances of one print, written to the <see cref="PropertiesLogFile"/>.
    /// </summary>
    public class PrintProperties
    {
        /// <summary>
        /// Unit-typed values are written as whatever text Convert.ToString gives for their type
        /// under the invariant culture.
        /// </summary>
        public Deflection ApproachDetectionThreshold { get; set; }
        public Length InitialRetractDistance { get; set; }
        public Velocity InitialApproachSpeed { get; set; }
        public Deflection ThresholdStandard { get; set; }
        public Deflection ThresholdStandardIdle { get; set; }
        public Deflection ThresholdSensitive { get; set; }
        public Deflection ThresholdSensitiveMax { get; set; }
        public Deflection ThresholdSensitiveMin { get; set; }
        /// <summary>
        /// Plain numeric properties, including the ushort and byte ones, appear as invariant
        /// decimal integers, for example "250".
        /// </summary>
        public ushort TriggerEstimate { get; set; }
        /// <summary>
        /// MuteAfterStageMotion and the two window sizes are bytes, limited to 0 to 255.
        /// </summary>
        public byte MuteAfterStageMotion { get; set; }
        public byte DetectionWindowStandardSize { get; set; }
        public byte DetectionWindowStandardIdleSize { get; set; }
        public Length SafetyRetractDistance { get; set; }
        public Length PrintRetractDistance { get; set; }
        public Length VoxelRetractHeight { get; set; }
        public Length TranslationX { get; set; }
        public Length TranslationY { get; set; }
        public Angle Rotation { get; set; }
        public Length RotationCenterX { get; set; }
        public Length RotationCenterY { get; set; }
        public Length OffsetX { get; set; }
        public Length OffsetY { get; set; }
        public Length TopCameraOffsetX { get; set; }
        public Length TopCameraOffsetY { get; set; }
        public Length InitialStartHeight { get; set; }
        public Time WaitTimeBeforeApproach { get; set; }
        /// <summary>
        /// Written as "True" or "False".
        /// </summary>
        public bool DevModeActive { get; set; }
        public int RelPotNotAppliedVoxelCount { get; set; }
        /// <summary>
        /// String properties are written verbatim after the comma, so their format is whatever the
        /// caller stored.
        /// </summary>
        public string TipType { get; set; }
        public string TipSerial { get; set; }
        public string Ionink { get; set; }
        public string DepositionPotential { get; set; }
        public string DepositionCurrent { get; set; }
        public string PotentialStepPerHour { get; set; }
        public string Layout { get; set; }
        public string PrintfileDate { get; set; }
        public string Substrate { get; set; }
        public string TimeoutDuration { get; set; }
        public string TimeoutAction { get; set; }
        public string TipBreathingTimeoutAction { get; set; }
        public string TipBreathingTimeoutDuration { get; set; }
        public string TipBreathingNegativePressure { get; set; }
        public string TipBreathingNegativePressureHoldTime { get; set; }
        public string TipBreathingPositivePressure { get; set; }
        public string TipBreathingPositivePressureHoldTime { get; set; }
        public string TipBreathingMaxConsecutiveBreaths { get; set; }
        public string TipBreathingMaxPerProbeBreaths { get; set; }
        public string TipBreathingMaxPerPrintListBreaths { get; set; }
        public string TipBreathingPerProbeExecuted { get; set; }
        public string ChamberID { get; set; }
        /// <summary>
        /// PrintedDate and the other date fields are strings, so no date format is applied when
        /// they are written.
        /// </summary>
        public string PrintedDate { get; set; }
        public string CAPAversion { get; set; }
        public string CERES { get; set; }
        public string FWversion { get; set; }
        public string ACSversion { get; set; }
        public string Operator { get; set; }
        public string IoninkFillDateTime { get; set; }
        public string IoninkPreparationDateTime { get; set; }
    }
}
