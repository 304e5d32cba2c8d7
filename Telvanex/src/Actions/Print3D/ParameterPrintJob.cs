/*
 * Turns one set of 3D-print parameters into checked, unit-typed values on a print job. The
 * parameters arrive either as a ready PrintingParametersModel or as a JSON file deserialized into
 * one. Both constructors store the model, set VersionNumber to 2 and call ReadPrintingParameters.
 * That method converts each non-null model field to a Length, Time, Deflection, Pressure, TimeSpan
 * or integer value, checks it against a static range on Printer3DSettingsV1, assigns it and marks
 * it present. The first value that fails stops the read, and the failure is shown and logged.
 * CreatePrintingParametersVM goes the other way, turning the raw model values into strings for a
 * view model, while the finalize, transformation and timeout overrides do nothing.
 */
using System;
using System.IO;
using System.Windows;
using Telvanex.Classes.Models;
using Telvanex.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Shared.Extensions;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Settings;
using Newtonsoft.Json;
using Telvanex.Classes;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// A print job whose settings come only from a parameter set, not from geometry. Its validated
    /// values live in base-class properties, and the raw PrintingParametersModel is kept alongside
    /// them, so the view model can be rebuilt from the numbers as they were supplied.
    /// </summary>
    public class ParameterPrintJob : BaseParameterPrintJob
    {
        #region Initialization

        /// <summary>
        /// Builds a new ParameterPrintJob from a PrintingParametersModel
        /// </summary>
        /// <param name="sourceFilePath">the source source of the json</param>
        /// <param name="printingParametersM">the PrintingParameterModel (note that this does not get read with "readPrintingParameters")</param>
        /// <param name="exportDirectory">Where the potential scan results go</param>
        /// <param name="settings">settings to check for reasonable values</param>
        public ParameterPrintJob(string sourceFilePath, PrintingParametersModel printingParametersM, string exportDirectory, Printer3DSettingsV1 settings) :
            base(sourceFilePath, exportDirectory, ProcessTypeEnum.PrintingProcess, LogFactory.GetLogger(typeof(ParameterPrintJob)))
        {
            //storeParameters
            this.printingParametersModel = printingParametersM;
            // Set after the base constructor runs, so this value replaces whatever the base
            // assigned. A batch item read through the other ReadPrintingParameters overload can
            // still replace it.
            VersionNumber = 2;
            // Must run after printingParametersModel is assigned, because every check inside reads
            // from that field. A validation failure does not escape the constructor: the object is
            // still built, but ParametersLoadSuccess is not set to true.
            ReadPrintingParameters(settings);
        }

        /// <summary>
        /// builds a new ParameterPrintJob from the json file
        /// </summary>
        /// <param name="sourceFilePath">the source source of the json</param>
        /// <param name="exportDirectory">Where the potential scan results go</param>
        /// <param name="settings">settings to check for reasonable values</param>
        public ParameterPrintJob(string sourceFilePath, string exportDirectory, Printer3DSettingsV1 settings) :
            base(sourceFilePath, exportDirectory, ProcessTypeEnum.PrintingProcess, LogFactory.GetLogger(typeof(ParameterPrintJob)))
        {
            // Runs outside the try block in ReadPrintingParameters. A missing or unreadable file
            // therefore throws out of the constructor, instead of showing the warning box that bad
            // parameter values produce.
            string jsonData = File.ReadAllText(sourceFilePath);

            //storeParameters
            printingParametersModel = JsonConvert.DeserializeObject<PrintingParametersModel> (jsonData);
            VersionNumber = 2;
            ReadPrintingParameters(settings);
        }

        /// <summary>
        /// Holds the timeout action as its display-name text, which is the form the model carries
        /// and the form validated against TimeOutActionsDisplayNames. It is not a TimeOutAction
        /// value.
        /// </summary>
        public string TimeoutActionString { get; protected set; }
        /// <summary>
        /// Same as TimeoutActionString, but for tip breathing, and checked against
        /// TipBreathingTimeOutActionsDisplayNames.
        /// </summary>
        public string TipBreathingTimeoutActionString { get; protected set; }
        #endregion

        #region Methods

        /// <summary>
        /// There is nothing to close or write when this job ends, so printStart is ignored.
        /// </summary>
        public override void FinalizeJob(DateTime printStart)
        {
            return;
        }

        /// <summary>
        /// Builds the view model from printingParametersModel, not from the validated properties.
        /// The dialog therefore shows the numbers as they were supplied, in file units, even if
        /// ReadPrintingParameters rejected one of them. The two hold times are formatted with "F2"
        /// straight from the stored number, so 1.5 becomes "1.50". A null hold time becomes an
        /// empty string.
        /// </summary>
        public override PrintingParametersVM CreatePrintingParametersVM()
        {
            // Only the deflection thresholds are rescaled. ApproachDetectionThreshold and
            // DetectionThresholdStandard are multiplied by 1000, so 0.5 becomes "500" for the
            // millivolt fields. The idle and sensitive thresholds are multiplied by 1,000,000, so
            // 0.00002 becomes about 20 for the microvolt fields. Every other value is written with
            // plain ToString in the units the model uses.
            PrintingParametersVM printingParametersVM = new PrintingParametersVM()
            { 
                ApproachDetectionThresholdInMiliVolts = (printingParametersModel.ApproachDetectionThreshold * 1000).ToString(), 
                DistanceForInitialApproachSpeedInMicrometers = printingParametersModel.InitialApproachSpeed.ToString(), 
                PrintRetractDistanceInMicrometers = printingParametersModel.PrintRetractDistance.ToString(), 
                SafetyRetractDistanceInMicrometers = printingParametersModel.SafetyRetractDistance.ToString(), 
                DetectionWindowStandard = printingParametersModel.DetectionWindowStandardSize.ToString(), 
                DetectionWindowStandardIdle = printingParametersModel.DetectionWindowStandardIdleSize.ToString(), 
                VoxelRetractHeightInMicrometers = printingParametersModel.VoxelRetractHeight.ToString(), 
                ThresholdStandardInMiliVolts = (printingParametersModel.DetectionThresholdStandard * 1000).ToString(),
                ThresholdStandardIdleInMicroVolts = (printingParametersModel.DetectionThresholdStandardIdle * 1000000).ToString(),
                ThresholdSensitiveInMicroVolts = (printingParametersModel.DetectionThresholdSensitive * 1000000).ToString(),
                ThresholdSensitiveMinInMicroVolts = (printingParametersModel.DetectionThresholdSensitiveMin * 1000000).ToString(),
                ThresholdSensitiveMaxInMicroVolts = (printingParametersModel.DetectionThresholdSensitiveMax * 1000000).ToString(),
                TriggerEstimate = printingParametersModel.TriggerEstimate.ToString(), 
                MuteAfterStageMotion = printingParametersModel.MuteAfterStageMotion.ToString(), 
                WaitTimeBeforeApproachInSeconds = printingParametersModel.WaitTimeBeforeApproach.ToString(),
                InitialRetractDistanceInMicrometers=printingParametersModel.InitialRetractDistance.ToString(),
                TimeoutDurationInMinutes = printingParametersModel.TimeoutDuration.ToString(),
                TimeoutAction = printingParametersModel.TimeoutAction,
                TipBreathingTimeoutDuration = printingParametersModel.TipBreathingTimeoutDuration.ToString(),
                TipBreathingTimeOutAction = printingParametersModel.TipBreathingTimeOutAction,
                MaxConsecutiveTipBreaths = printingParametersModel.TipBreathingMaxConsecutive.ToString(),
                MaxPerProbeTipBreaths = printingParametersModel.TipBreathingMaxPerProbe.ToString(),
                MaxPerPrintListTipBreaths = printingParametersModel.TipBreathingMaxPerPrintList.ToString(),
                PressureNegative = printingParametersModel.TipBreathingNegativePressure.ToString(),
                PressurePositive = printingParametersModel.TipBreathingPositivePressure.ToString(),
                NegativePressureHoldTime = printingParametersModel.TipBreathingNegativePressureHoldTime is not null ?
                            printingParametersModel.TipBreathingNegativePressureHoldTime.Value.ToString("F2") : "",
                PositivePressureHoldTime = printingParametersModel.TipBreathingPositivePressureHoldTime is not null ?
                            printingParametersModel.TipBreathingPositivePressureHoldTime.Value.ToString("F2") : "",
            };

            return printingParametersVM;
        }
        #endregion

        #region Internal Functions
        #endregion

        #region Scan Parameters


        /// <summary>
        /// Read the printing parameters from the PrintingParametersModel
        /// </summary>
        private void ReadPrintingParameters(Printer3DSettingsV1 settings)
        {
            // Every field below follows the same steps inside one try. Any exception, whether from
            // a failed range check or from printingParametersModel being null, skips all remaining
            // fields. Fields already handled stay assigned and marked present, later fields keep
            // their base values, and ParametersLoadSuccess is never set to true.
            try
            {
                // A null model field means the parameter was not supplied. Its property keeps the
                // base-class value and MarkPresent is not called for it.
                if (printingParametersModel.ApproachDetectionThreshold != null)
                {
                    // The export version of approachdetectionthreshold is in Volts in the json file
                    Deflection approachDetectionThresholdTempValue = new Deflection((double)printingParametersModel.ApproachDetectionThreshold, false);

                    // The check comes before the assignment, so an out-of-range value never
                    // reaches the property. The same DeflectionRange also guards all five
                    // detection thresholds below.
                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(approachDetectionThresholdTempValue))
                        throw new Exception($"The value of {nameof(ApproachDetectionThreshold)} of {approachDetectionThresholdTempValue} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");

                    ApproachDetectionThreshold = approachDetectionThresholdTempValue;
                    // Records the property name, so that parameters actually supplied can be told
                    // apart from ones left at their defaults.
                    MarkPresent(nameof(ApproachDetectionThreshold));
                }
                if (printingParametersModel.InitialRetractDistance != null)
                {
                    // The model number is taken as micrometers. For example, 50 becomes a 50 µm
                    // Length, which is then checked against InitialRetractHeightRange.
                    Length InitialRetractHeight = Length.FromMicrometer((double)printingParametersModel.InitialRetractDistance);

                    if (!Printer3DSettingsV1.InitialRetractHeightRange.IsWithinRange(InitialRetractHeight))
                        throw new Exception($"The value of {nameof(InitialRetractDistance)} of {InitialRetractHeight} is outside valid range of {Printer3DSettingsV1.InitialRetractHeightRange}.");

                    InitialRetractDistance = InitialRetractHeight;
                    MarkPresent(nameof(InitialRetractDistance));
                }
                // The model number is read as micrometers into a Length and passed to
                // Velocity.FromDistance. Only the resulting Velocity is checked against
                // ApproachSpeedRange.
                if (printingParametersModel.InitialApproachSpeed != null)
                {
                    // The export version of InitialApproachSpeed is in Micrometers in the json file (this conversion should be via to speed though)
                    Velocity initialApproachSpeedTempValue = Velocity.FromDistance(Length.FromMicrometer((double)printingParametersModel.InitialApproachSpeed));

                    if (!Printer3DSettingsV1.ApproachSpeedRange.IsWithinRange(initialApproachSpeedTempValue))
                        throw new Exception($"The value of InitialApproachSpeed of {initialApproachSpeedTempValue} is outside valid range of {Printer3DSettingsV1.ApproachSpeedRange}.");

                    InitialApproachSpeed = initialApproachSpeedTempValue;
                    MarkPresent(nameof(InitialApproachSpeed));
                }
                if (printingParametersModel.PrintRetractDistance != null)
                {
                    Length PrintRetractHeight = Length.FromMicrometer((double)printingParametersModel.PrintRetractDistance);

                    if (!Printer3DSettingsV1.PrintRetractDistanceRange.IsWithinRange(PrintRetractHeight))
                        throw new Exception($"The value of {nameof(PrintRetractDistance)} of {PrintRetractHeight} is outside valid range of {Printer3DSettingsV1.PrintRetractDistanceRange}.");

                    PrintRetractDistance = PrintRetractHeight;
                    MarkPresent(nameof(PrintRetractDistance));
                }
                if (printingParametersModel.SafetyRetractDistance != null)
                {
                    Length SafetyRetractDistanceTempValue = Length.FromMicrometer((double)printingParametersModel.SafetyRetractDistance);

                    if (!Printer3DSettingsV1.SafetyRetractDistanceRange.IsWithinRange(SafetyRetractDistanceTempValue))
                        throw new Exception($"The value of {nameof(SafetyRetractDistance)} of {SafetyRetractDistanceTempValue} is outside valid range of {Printer3DSettingsV1.SafetyRetractDistanceRange}.");

                    SafetyRetractDistance = SafetyRetractDistanceTempValue;
                    MarkPresent(nameof(SafetyRetractDistance));
                }
                if (printingParametersModel.DetectionWindowStandardSize != null)
                {
                    // The value is narrowed to byte before the check, so DetectionWindowRange
                    // tests the byte value, not the raw model number. The idle window below does
                    // the same and shares the same range.
                    byte detectionWindowStandardTempValue = (byte)printingParametersModel.DetectionWindowStandardSize;

                    if (!Printer3DSettingsV1.DetectionWindowRange.IsWithinRange(detectionWindowStandardTempValue))
                        throw new Exception($"The value of {nameof(DetectionWindowStandard)} of {detectionWindowStandardTempValue} is outside valid range of {Printer3DSettingsV1.DetectionWindowRange}.");

                    DetectionWindowStandard = detectionWindowStandardTempValue;
                    MarkPresent(nameof(DetectionWindowStandard));
                }
                if (printingParametersModel.DetectionWindowStandardIdleSize != null)
                {
                    byte detectionWindowStandardIdleTempValue = (byte)printingParametersModel.DetectionWindowStandardIdleSize;

                    if (!Printer3DSettingsV1.DetectionWindowRange.IsWithinRange(detectionWindowStandardIdleTempValue))
                        throw new Exception($"The value of {nameof(DetectionWindowStandardIdle)} of {detectionWindowStandardIdleTempValue} is outside valid range of {Printer3DSettingsV1.DetectionWindowRange}.");

                    DetectionWindowStandardIdle = detectionWindowStandardIdleTempValue;
                    MarkPresent(nameof(DetectionWindowStandardIdle));
                }

                if (printingParametersModel.WaitTimeBeforeApproach != null)
                {
                    // The wait time is read as seconds. A model value of 2 becomes a 2-second
                    // Time.
                    Time WaitTime = Time.FromSeconds((double)printingParametersModel.WaitTimeBeforeApproach);

                    if (!Printer3DSettingsV1.WaitTimeRange.IsWithinRange(WaitTime))
                        throw new Exception($"The value of {nameof(WaitTimeBeforeApproach)} of {WaitTime} is outside valid range of {Printer3DSettingsV1.WaitTimeRange}.");

                    WaitTimeBeforeApproach = WaitTime;
                    MarkPresent(nameof(WaitTimeBeforeApproach));
                }
                if (printingParametersModel.VoxelRetractHeight is not null)
                {
                    Length VoxelRetractHeightTempValue = Length.FromMicrometer((double)printingParametersModel.VoxelRetractHeight);

                    if (!Printer3DSettingsV1.VoxelRetractHeightRange.IsWithinRange(VoxelRetractHeightTempValue))
                        throw new Exception($"The value of {nameof(VoxelRetractHeight)} of {VoxelRetractHeightTempValue} is outside valid range of {Printer3DSettingsV1.VoxelRetractHeightRange}.");

                    VoxelRetractHeight = VoxelRetractHeightTempValue;
                    MarkPresent(nameof(VoxelRetractHeight));
                }
                if (printingParametersModel.DetectionThresholdStandard is not null)
                {
                    Deflection thresholdStandardTempValue = new Deflection((double)printingParametersModel.DetectionThresholdStandard, false);

                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(thresholdStandardTempValue))
                        throw new Exception($"The value of {nameof(ThresholdStandard)} of {thresholdStandardTempValue} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");

                    ThresholdStandard = thresholdStandardTempValue;
                    MarkPresent(nameof(ThresholdStandard));
                }
                if (printingParametersModel.DetectionThresholdStandardIdle is not null)
                {
                    Deflection thresholdStandardIdleTempValue = new Deflection((double)printingParametersModel.DetectionThresholdStandardIdle, false);

                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(thresholdStandardIdleTempValue))
                        throw new Exception($"The value of {nameof(ThresholdStandardIdle)} of {thresholdStandardIdleTempValue} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");

                    ThresholdStandardIdle = thresholdStandardIdleTempValue;
                    MarkPresent(nameof(ThresholdStandardIdle));
                }

                if (printingParametersModel.DetectionThresholdSensitive is not null)
                {
                    Deflection thresholdSensitiveTempValue = new Deflection((double)printingParametersModel.DetectionThresholdSensitive, false);

                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(thresholdSensitiveTempValue))
                        throw new Exception($"The value of {nameof(ThresholdSensitive)} of {thresholdSensitiveTempValue} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");

                    ThresholdSensitive = thresholdSensitiveTempValue;
                    MarkPresent(nameof(ThresholdSensitive));
                }
                if (printingParametersModel.DetectionThresholdSensitiveMin is not null)
                {
                    Deflection thresholdSensitiveMinTempValue = new Deflection((double)printingParametersModel.DetectionThresholdSensitiveMin, false);

                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(thresholdSensitiveMinTempValue))
                        throw new Exception($"The value of {nameof(ThresholdSensitiveMin)} of {thresholdSensitiveMinTempValue} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");

                    ThresholdSensitiveMin = thresholdSensitiveMinTempValue;
                    MarkPresent(nameof(ThresholdSensitiveMin));
                }
                if (printingParametersModel.DetectionThresholdSensitiveMax is not null)
                {
                    Deflection thresholdSensitiveMaxTempValue = new Deflection((double)printingParametersModel.DetectionThresholdSensitiveMax, false);

                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(thresholdSensitiveMaxTempValue))
                        throw new Exception($"The value of {nameof(ThresholdSensitiveMax)} of {thresholdSensitiveMaxTempValue} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");

                    ThresholdSensitiveMax = thresholdSensitiveMaxTempValue;
                    MarkPresent(nameof(ThresholdSensitiveMax));
                }

                // Narrowed to ushort before TriggerEstimateRange is applied, in the same way as
                // the byte fields.
                if (printingParametersModel.TriggerEstimate is not null)
                {
                    ushort triggerEstimateTempValue = (ushort)printingParametersModel.TriggerEstimate;

                    if (!Printer3DSettingsV1.TriggerEstimateRange.IsWithinRange(triggerEstimateTempValue))
                        throw new Exception($"The value of {nameof(TriggerEstimate)} of {triggerEstimateTempValue} is outside valid range of {Printer3DSettingsV1.TriggerEstimateRange}.");

                    TriggerEstimate = triggerEstimateTempValue;
                    MarkPresent(nameof(TriggerEstimate));
                }
                if (printingParametersModel.MuteAfterStageMotion is not null)
                {
                    // Narrowed to byte and checked against its own MuteAfterStageMotionRange.
                    byte muteAfterStageMotionTempValue = (byte)printingParametersModel.MuteAfterStageMotion;

                    if (!Printer3DSettingsV1.MuteAfterStageMotionRange.IsWithinRange(muteAfterStageMotionTempValue))
                        throw new Exception($"The value of {nameof(MuteAfterStageMotion)} of {muteAfterStageMotionTempValue} is outside valid range of {Printer3DSettingsV1.MuteAfterStageMotionRange}.");

                    MuteAfterStageMotion = muteAfterStageMotionTempValue;
                    MarkPresent(nameof(MuteAfterStageMotion));
                }
                if (printingParametersModel.TimeoutDuration is not null)
                {
                    // The model value is read as minutes. For example, 5 becomes a five-minute
                    // Time, which must lie within TimeOutRange.
                    Time timeoutDurationTempValue = Time.FromMinutes((double)printingParametersModel.TimeoutDuration);

                    if (!Printer3DSettingsV1.TimeOutRange.IsWithinRange(timeoutDurationTempValue))
                        throw new Exception($"The value of {nameof(TimeoutDuration)} of {timeoutDurationTempValue} is outside valid range of {Printer3DSettingsV1.TimeOutRange}.");

                    TimeoutDuration = timeoutDurationTempValue;
                    MarkPresent(nameof(TimeoutDuration));
                }
                if (printingParametersModel.TipBreathingTimeoutDuration is not null)
                {
                    // Uses the same minute conversion and the same TimeOutRange as the general
                    // timeout. The two durations can only differ in value, not in their allowed
                    // limits.
                    Time timeoutDurationTempValue = Time.FromMinutes((double)printingParametersModel.TipBreathingTimeoutDuration);

                    if (!Printer3DSettingsV1.TimeOutRange.IsWithinRange(timeoutDurationTempValue))
                        throw new Exception($"The value of {nameof(TipBreathingTimeoutDuration)} of {timeoutDurationTempValue} is outside valid range of {Printer3DSettingsV1.TimeOutRange}.");

                    TipBreathingTimeoutDuration = timeoutDurationTempValue;
                    MarkPresent(nameof(TipBreathingTimeoutDuration));
                }
                if (printingParametersModel.TimeoutAction is not null)
                {
                    // An action is accepted only if its exact text is in the display-name
                    // collection, and it is kept as text. The tip-breathing action below is
                    // checked against its own collection.
                    if (!Printer3DSettingsV1.TimeOutActionsDisplayNames.Contains(printingParametersModel.TimeoutAction))
                        throw new Exception($"The value of {nameof(TimeOutAction)} of {printingParametersModel.TimeoutAction} is outside valid range of {Printer3DSettingsV1.TimeOutActionsDisplayNames}.");

                    TimeoutActionString = printingParametersModel.TimeoutAction;
                    MarkPresent(nameof(TimeoutActionString));
                }
                if (printingParametersModel.TipBreathingTimeOutAction is not null)
                {
                    if (!Printer3DSettingsV1.TipBreathingTimeOutActionsDisplayNames.Contains(printingParametersModel.TipBreathingTimeOutAction))
                        throw new Exception($"The value of {nameof(printingParametersModel.TipBreathingTimeOutAction)} of {printingParametersModel.TipBreathingTimeOutAction} is outside valid range of {Printer3DSettingsV1.TipBreathingTimeOutActionsDisplayNames}.");

                    TipBreathingTimeoutActionString = printingParametersModel.TipBreathingTimeOutAction;
                    MarkPresent(nameof(TipBreathingTimeoutActionString));
                }
                if (printingParametersModel.TipBreathingMaxConsecutive is not null)
                {
                    // Each of the three tip-breath counts is narrowed to uint and checked against
                    // the shared TipBreathingCountRange.
                    uint maxConsecutiveTipBreaths = (uint)printingParametersModel.TipBreathingMaxConsecutive;

                    if (!Printer3DSettingsV1.TipBreathingCountRange.IsWithinRange(maxConsecutiveTipBreaths))
                        throw new Exception($"The value of {nameof(MaxConsecutiveTipBreaths)} of {maxConsecutiveTipBreaths} is outside valid range of {Printer3DSettingsV1.TipBreathingCountRange}.");

                    MaxConsecutiveTipBreaths = maxConsecutiveTipBreaths;
                    MarkPresent(nameof(MaxConsecutiveTipBreaths));
                }
                if (printingParametersModel.TipBreathingMaxPerProbe is not null)
                {
                    uint maxPerProbeTipBreaths = (uint)printingParametersModel.TipBreathingMaxPerProbe;

                    if (!Printer3DSettingsV1.TipBreathingCountRange.IsWithinRange(maxPerProbeTipBreaths))
                        throw new Exception($"The value of {nameof(MaxPerProbeTipBreaths)} of {maxPerProbeTipBreaths} is outside valid range of {Printer3DSettingsV1.TipBreathingCountRange}.");

                    MaxPerProbeTipBreaths = maxPerProbeTipBreaths;
                    MarkPresent(nameof(MaxPerProbeTipBreaths));
                }
                if (printingParametersModel.TipBreathingMaxPerPrintList is not null)
                {
                    uint maxPerPrintListTipBreaths = (uint)printingParametersModel.TipBreathingMaxPerPrintList;

                    if (!Printer3DSettingsV1.TipBreathingCountRange.IsWithinRange(maxPerPrintListTipBreaths))
                        throw new Exception($"The value of {nameof(MaxPerPrintListTipBreaths)} of {maxPerPrintListTipBreaths} is outside valid range of {Printer3DSettingsV1.TipBreathingCountRange}.");

                    MaxPerPrintListTipBreaths = maxPerPrintListTipBreaths;
                    MarkPresent(nameof(MaxPerPrintListTipBreaths));
                }
                if (printingParametersModel.TipBreathingNegativePressure is not null)
                {
                    // The pressure is read as millibar and limited by NegativePressureRange. The
                    // positive pressure below has its own PositivePressureRange.
                    Pressure pressureNegativeTempValue = Pressure.FromMillibar((double)printingParametersModel.TipBreathingNegativePressure);

                    if (!Printer3DSettingsV1.NegativePressureRange.IsWithinRange(pressureNegativeTempValue))
                        throw new Exception($"The value of {nameof(PressureNegative)} of {pressureNegativeTempValue} is outside valid range of {Printer3DSettingsV1.NegativePressureRange}.");

                    PressureNegative = pressureNegativeTempValue;
                    MarkPresent(nameof(PressureNegative));
                }
                if (printingParametersModel.TipBreathingNegativePressureHoldTime is not null)
                {
                    // The hold time becomes a TimeSpan, not a Time, because
                    // PressureHoldTimeSpanRange compares TimeSpans. The number is read as minutes,
                    // so 1.5 gives 90 seconds.
                    TimeSpan timeSpanValue = TimeSpan.FromMinutes((double)printingParametersModel.TipBreathingNegativePressureHoldTime);
                    if (!Printer3DSettingsV1.PressureHoldTimeSpanRange.IsWithinRange(timeSpanValue))
                        throw new Exception($"The value of {nameof(NegativePressureHoldTime)} of {timeSpanValue} is outside valid range of {Printer3DSettingsV1.PressureHoldTimeSpanRange}.");

                    NegativePressureHoldTime = timeSpanValue;
                    MarkPresent(nameof(NegativePressureHoldTime));
                }
                if (printingParametersModel.TipBreathingPositivePressure is not null)
                {
                    Pressure pressurePositiveTempValue = Pressure.FromMillibar((double)printingParametersModel.TipBreathingPositivePressure);

                    if (!Printer3DSettingsV1.PositivePressureRange.IsWithinRange(pressurePositiveTempValue))
                        throw new Exception($"The value of {nameof(PressurePositive)} of {pressurePositiveTempValue} is outside valid range of {Printer3DSettingsV1.PositivePressureRange}.");

                    PressurePositive = pressurePositiveTempValue;
                    MarkPresent(nameof(PressurePositive));
                }
                if (printingParametersModel.TipBreathingPositivePressureHoldTime is not null)
                {
                    // Uses the same minute conversion and range as the negative hold time.
                    TimeSpan timeSpanValue = TimeSpan.FromMinutes((double)printingParametersModel.TipBreathingPositivePressureHoldTime);
                    if (!Printer3DSettingsV1.PressureHoldTimeSpanRange.IsWithinRange(timeSpanValue))
                        throw new Exception($"The value of {nameof(PositivePressureHoldTime)} of {timeSpanValue} is outside valid range of {Printer3DSettingsV1.PressureHoldTimeSpanRange}.");

                    PositivePressureHoldTime = timeSpanValue;
                    MarkPresent(nameof(PositivePressureHoldTime));
                }
                // Reached only when every supplied field has passed its check.
                ParametersLoadSuccess = true;
            }
            catch (Exception e)
            {
                // When there is no WPF Application, the warning box is skipped and only the log
                // entry below is written. Dispatcher.Invoke runs the box on the UI thread and
                // waits for the delegate to return before logging.
                Application.Current?.Dispatcher.Invoke(delegate
                {
                    CustomMessageBox.Show("Warning", e.ToString(), "Failed to load printing parameters", MessageBoxButton.OK, CustomMessageBoxImage.Warning, "");
                });
                logger.Warn("Failed to load printing parameters: " + e.ToString());
            }
        }

        /// <summary>
        /// Restores every parameter straight from a stored batch item. It does not check ranges,
        /// does not call MarkPresent, and takes VersionNumber from the item instead of using 2.
        /// </summary>
        private void ReadPrintingParameters(StoringAndRestoringBatchItem info)
        {
            try
            {
                VersionNumber = info.VersionNumber;
                ApproachDetectionThreshold = info.ApproachDetectionThreshold;
                InitialApproachSpeed = info.InitialApproachSpeed;
                InitialRetractDistance = info.InitialRetractDistance;
                PrintRetractDistance = info.PrintRetractDistance;
                SafetyRetractDistance = info.SafetyRetractDistance;
                DetectionWindowStandard = info.DetectionWindowStandard;
                DetectionWindowStandardIdle = info.DetectionWindowStandardIdle;
                WaitTimeBeforeApproach = info.WaitTimeBeforeApproach;
                VoxelRetractHeight = info.VoxelRetractHeight;
                ThresholdStandard = info.ThresholdStandard;
                ThresholdStandardIdle = info.ThresholdStandardIdle;
                ThresholdSensitive = info.ThresholdSensitive;
                ThresholdSensitiveMax = info.ThresholdSensitiveMax;
                ThresholdSensitiveMin = info.ThresholdSensitiveMin;
                TriggerEstimate = info.TriggerEstimate;
                MuteAfterStageMotion = info.MuteAfterStageMotion;
                TimeoutDuration = info.TimeoutDuration;
                TimeoutActionString = info.TimeoutActionString;
                TipBreathingTimeoutActionString = info.TipBreathingTimeoutActionString;
                TipBreathingTimeoutDuration = info.TipBreathingTimeoutDuration;
                MaxConsecutiveTipBreaths = info.MaxConsecutiveTipBreaths;
                MaxPerProbeTipBreaths = info.MaxPerProbeTipBreaths;
                MaxPerPrintListTipBreaths = info.MaxPerPrintListTipBreaths;
                PressureNegative = info.PressureNegative;
                PressurePositive = info.PressurePositive;
                NegativePressureHoldTime = info.NegativePressureHoldTime;
                PositivePressureHoldTime = info.PositivePressureHoldTime;
                // Set as soon as all the assignments finish, because nothing in this overload can
                // reject a value.
                ParametersLoadSuccess = true;
            }
            catch (Exception e)
            {
                // Unlike the model overload, a failure here is only logged and no message box is
                // shown.
                logger.Warn("Failed to load printing parameters: " + e.ToString());
            }
        }
        #endregion

        #region TransformationBox

        /// <summary>
        /// Transformations are ignored, because this job has no geometry to move or rotate.
        /// </summary>
        public override void UpdateTransformation(Vector2D translation, Angle rotationAngle, Pos2D rotationCenter)
        {
        }

        public override void UpdateTransformation(TransformationBoxVM transformation)
        {
        }

        /// <summary>
        /// Nothing to reset, since the transformation updates above change nothing.
        /// </summary>
        public override void ResetTransformation()
        {
        }

        /// <summary>
        /// Leaves the timeout values and action strings as ReadPrintingParameters set them, so
        /// calling this method does not change them.
        /// </summary>
        public override void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction)
        {
        }
        #endregion
    }
}
