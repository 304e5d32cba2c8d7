/*
 * Builds a 3D printing job from a set of printing parameters, taken either from a model object
 * passed in or from a JSON file deserialized into that model. Both constructors store the model in
 * printingParametersModel, set the job version to 2 and then run the settings-based
 * ReadPrintingParameters. That method checks each supplied value against a range held on
 * Printer3DSettingsV1 and copies it into a typed property. A failed check stops the reading, shows
 * a warning dialog on the UI thread and logs it, without setting ParametersLoadSuccess to true.
 * CreatePrintingParametersVM goes the other way, formatting the raw model values as strings for
 * display, with thresholds rescaled to millivolts or microvolts.
 */
using Telvanex.Actions.Print3D.PrintConditions;
using Telvanex.AppBase.Support;
using Telvanex.Classes;
using Telvanex.Classes.Models;
using Telvanex.Controls.Dialogs;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using System.IO;
using System.Windows;


namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// The parameter model stored by the constructors is the one source for both the typed job
    /// properties and the view model built from them.
    /// </summary>
    public class ParameterPrintJob : BaseParameterPrintJob
    {
        /// <summary>
        /// Takes a model that is already built. The model must be stored before
        /// ReadPrintingParameters runs, because that method reads every value from the
        /// printingParametersModel field. A null model makes the first access there throw inside
        /// its try block, so the result is the warning dialog rather than an exception out of this
        /// constructor.
        /// </summary>
        public ParameterPrintJob(string sourceFilePath, PrintingParametersModel printingParametersM, string exportDirectory, Printer3DSettingsV1 settings)
            : base(sourceFilePath, exportDirectory, ProcessTypeEnum.PrintingProcess, LogFactory.GetLogger(typeof(ParameterPrintJob)))
        {
            printingParametersModel = printingParametersM;
            VersionNumber = 2; // Parameter printing job starts from the version2
            ReadPrintingParameters(settings);
        }

        /// <summary>
        /// Reads the whole file at sourceFilePath as JSON and deserializes it into the model with
        /// Newtonsoft.Json. These two steps sit outside any try block, so a missing file or
        /// malformed JSON throws out of the constructor. JSON that deserializes to null instead
        /// reaches ReadPrintingParameters and ends in its warning path.
        /// </summary>
        public ParameterPrintJob(string sourceFilePath, string exportDirectory, Printer3DSettingsV1 settings)
           : base(sourceFilePath, exportDirectory, ProcessTypeEnum.PrintingProcess, LogFactory.GetLogger(typeof(ParameterPrintJob)))
        {
            string jsonContent = File.ReadAllText(sourceFilePath);
            printingParametersModel = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintingParametersModel>(jsonContent);
            VersionNumber = 2; // Parameter printing job starts from the version2
            ReadPrintingParameters(settings);
        }

        /// <summary>
        /// Holds the timeout action as its display-name string. It is assigned only after the
        /// string matched an entry of Printer3DSettingsV1.TimeOutActionsDisplayNames, and it is not
        /// assigned when the parameters give no action.
        /// </summary>
        public string TimeoutActionString { get; protected set; }
        /// <summary>
        /// Same rule as TimeoutActionString, but checked against the separate tip breathing list of
        /// display names.
        /// </summary>
        public string TipBreathingTimeoutActionString { get; protected set; }

        public override void FinalizeJob(DateTime printStart)
        {

        }

        /// <summary>
        /// Turns the raw model values, not the validated job properties, into strings for the
        /// parameters view model, so it shows what the file or caller supplied. Values are
        /// formatted with ToString in the current culture. A nullable field without a value formats
        /// as an empty string.
        /// </summary>
        public override PrintingParametersVM CreatePrintingParametersVM()
        {
            PrintingParametersVM result = new PrintingParametersVM();

            // Multiplying by 1e3 rescales a threshold for the millivolt fields, so 0.25 becomes
            // "250". A null threshold stays null through the lifted multiplication and prints as
            // an empty string.
            double doubleToMili = 1e3;
            result.ApproachDetectionThresholdInMiliVolts = (printingParametersModel.ApproachDetectionThreshold * doubleToMili).ToString();
            // Distances, counts, wait time and timeout pass through unscaled, in the same units
            // ReadPrintingParameters reads them in: micrometers, seconds and minutes.
            result.DistanceForInitialApproachSpeedInMicrometers = printingParametersModel.InitialApproachSpeed.ToString();
            result.PrintRetractDistanceInMicrometers = printingParametersModel.PrintRetractDistance.ToString();
            result.SafetyRetractDistanceInMicrometers = printingParametersModel.SafetyRetractDistance.ToString();
            result.DetectionWindowStandard = printingParametersModel.DetectionWindowStandardSize.ToString();
            result.DetectionWindowStandardIdle = printingParametersModel.DetectionWindowStandardIdleSize.ToString();
            result.VoxelRetractHeightInMicrometers = printingParametersModel.VoxelRetractHeight.ToString();
            result.ThresholdStandardInMiliVolts = (printingParametersModel.DetectionThresholdStandard * doubleToMili).ToString();
            // The idle and sensitive thresholds use 1e6 for the microvolt fields, so 0.5 becomes
            // "500000". The same model unit therefore shows as millivolts for the standard
            // threshold and as microvolts for these four.
            double doubleToMicro = 1e6;
            result.ThresholdStandardIdleInMicroVolts = (printingParametersModel.DetectionThresholdStandardIdle * doubleToMicro).ToString();
            result.ThresholdSensitiveInMicroVolts = (printingParametersModel.DetectionThresholdSensitive * doubleToMicro).ToString();
            result.ThresholdSensitiveMinInMicroVolts = (printingParametersModel.DetectionThresholdSensitiveMin * doubleToMicro).ToString();
            result.ThresholdSensitiveMaxInMicroVolts = (printingParametersModel.DetectionThresholdSensitiveMax * doubleToMicro).ToString();
            result.TriggerEstimate = printingParametersModel.TriggerEstimate.ToString();
            result.MuteAfterStageMotion = printingParametersModel.MuteAfterStageMotion.ToString();
            result.WaitTimeBeforeApproachInSeconds = printingParametersModel.WaitTimeBeforeApproach.ToString();
            result.InitialRetractDistanceInMicrometers = printingParametersModel.InitialRetractDistance.ToString();
            result.TimeoutDurationInMinutes = printingParametersModel.TimeoutDuration.ToString();
            // Action names pass through unchanged, so the view model sees exactly the string that
            // is matched against the display-name lists.
            result.TimeoutAction = printingParametersModel.TimeoutAction;

            result.TipBreathingTimeoutDuration = printingParametersModel.TipBreathingTimeoutDuration.ToString();
            result.TipBreathingTimeOutAction = printingParametersModel.TipBreathingTimeOutAction;
            result.MaxConsecutiveTipBreaths = printingParametersModel.TipBreathingMaxConsecutive.ToString();
            result.MaxPerProbeTipBreaths = printingParametersModel.TipBreathingMaxPerProbe.ToString();
            result.MaxPerPrintListTipBreaths = printingParametersModel.TipBreathingMaxPerPrintList.ToString();
            result.PressureNegative = printingParametersModel.TipBreathingNegativePressure.ToString();
            result.PressurePositive = printingParametersModel.TipBreathingPositivePressure.ToString();
            // Hold times use ?. with "F2", giving two decimals, so 1.5 becomes "1.50". The ??
            // turns a missing value into an empty string. ReadPrintingParameters reads these same
            // numbers as minutes.
            result.NegativePressureHoldTime = printingParametersModel.TipBreathingNegativePressureHoldTime?.ToString("F2") ?? "";
            result.PositivePressureHoldTime = printingParametersModel.TipBreathingPositivePressureHoldTime?.ToString("F2") ?? "";

            return result;
        }

        /// <summary>
        /// Validates and copies each parameter the model supplies. Every block follows one pattern.
        /// A null field is skipped, so its property keeps its earlier value. Otherwise the raw
        /// number is converted to the unit type or integer the property uses and checked against
        /// the matching static range on Printer3DSettingsV1; a miss throws and a hit assigns.
        /// Blocks run top to bottom, so one bad value stops the rest. Properties before it are
        /// already assigned, later ones are not, and ParametersLoadSuccess is not set.
        /// </summary>
        private void ReadPrintingParameters(Printer3DSettingsV1 settings)
        {
            try
            {
                // The approach threshold becomes a Deflection built from the raw model number. It
                // is checked against DeflectionRange, the same range the five detection thresholds
                // below use.
                if (printingParametersModel.ApproachDetectionThreshold != null)
                {
                    Deflection dummy = new Deflection((double)printingParametersModel.ApproachDetectionThreshold, false);
                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(ApproachDetectionThreshold)} of {dummy} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");
                    ApproachDetectionThreshold = dummy;
                }
                if (printingParametersModel.InitialRetractDistance != null)
                {
                    // The model number is in micrometers, so 50 becomes a 50 micrometer Length
                    // before it is checked against InitialRetractHeightRange.
                    Length initialRetractHeight = Length.FromMicrometer((double)printingParametersModel.InitialRetractDistance);
                    if (!Printer3DSettingsV1.InitialRetractHeightRange.IsWithinRange(initialRetractHeight))
                        throw new Exception($"The value of {nameof(InitialRetractDistance)} of {initialRetractHeight} is outside valid range of {Printer3DSettingsV1.InitialRetractHeightRange}.");
                    InitialRetractDistance = initialRetractHeight;
                }
                if (printingParametersModel.InitialApproachSpeed != null)
                {
                    // The speed number is taken as micrometers and passed through
                    // Velocity.FromDistance, so the range check runs on a Velocity rather than on
                    // a Length.
                    Velocity dummy = Velocity.FromDistance(Length.FromMicrometer((double)printingParametersModel.InitialApproachSpeed));
                    if (!Printer3DSettingsV1.ApproachSpeedRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(InitialApproachSpeed)} of {dummy} is outside valid range of {Printer3DSettingsV1.ApproachSpeedRange}.");
                    InitialApproachSpeed = dummy;
                }
                // Print and safety retract distances are also micrometers, but each has its own
                // range.
                if (printingParametersModel.PrintRetractDistance != null)
                {
                    Length dummy = Length.FromMicrometer((double)printingParametersModel.PrintRetractDistance);
                    if (!Printer3DSettingsV1.PrintRetractDistanceRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(PrintRetractDistance)} of {dummy} is outside valid range of {Printer3DSettingsV1.PrintRetractDistanceRange}.");
                    PrintRetractDistance = dummy;
                }
                if (printingParametersModel.SafetyRetractDistance != null)
                {
                    Length dummy = Length.FromMicrometer((double)printingParametersModel.SafetyRetractDistance);
                    if (!Printer3DSettingsV1.SafetyRetractDistanceRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(SafetyRetractDistance)} of {dummy} is outside valid range of {Printer3DSettingsV1.SafetyRetractDistanceRange}.");
                    SafetyRetractDistance = dummy;
                }
                // Both detection window sizes are cast to byte and share DetectionWindowRange.
                if (printingParametersModel.DetectionWindowStandardSize != null)
                {
                    byte dummy = (byte)printingParametersModel.DetectionWindowStandardSize;
                    if (!Printer3DSettingsV1.DetectionWindowRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(DetectionWindowStandard)} of {dummy} is outside valid range of {Printer3DSettingsV1.DetectionWindowRange}.");
                    DetectionWindowStandard = dummy;
                }
                if (printingParametersModel.DetectionWindowStandardIdleSize != null)
                {
                    byte dummy = (byte)printingParametersModel.DetectionWindowStandardIdleSize;
                    if (!Printer3DSettingsV1.DetectionWindowRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(DetectionWindowStandardIdle)} of {dummy} is outside valid range of {Printer3DSettingsV1.DetectionWindowRange}.");
                    DetectionWindowStandardIdle = dummy;
                }
                // Wait time is read in seconds, so 2.5 becomes 2.5 s. The timeouts further down
                // are read in minutes instead.
                if (printingParametersModel.WaitTimeBeforeApproach != null)
                {
                    Time dummy = Time.FromSeconds((double)printingParametersModel.WaitTimeBeforeApproach);
                    if (!Printer3DSettingsV1.WaitTimeRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(WaitTimeBeforeApproach)} of {dummy} is outside valid range of {Printer3DSettingsV1.WaitTimeRange}.");
                    WaitTimeBeforeApproach = dummy;
                }
                // Voxel retract height is in micrometers, checked against VoxelRetractHeightRange.
                if (printingParametersModel.VoxelRetractHeight != null)
                {
                    Length dummy = Length.FromMicrometer((double)printingParametersModel.VoxelRetractHeight);
                    if (!Printer3DSettingsV1.VoxelRetractHeightRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(VoxelRetractHeight)} of {dummy} is outside valid range of {Printer3DSettingsV1.VoxelRetractHeightRange}.");
                    VoxelRetractHeight = dummy;
                }
                // The standard, idle and sensitive thresholds, including the sensitive minimum and
                // maximum, are each checked on their own against DeflectionRange. No check here
                // relates the minimum to the maximum.
                if (printingParametersModel.DetectionThresholdStandard != null)
                {
                    Deflection dummy = new Deflection((double)printingParametersModel.DetectionThresholdStandard, false);
                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(ThresholdStandard)} of {dummy} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");
                    ThresholdStandard = dummy;
                }
                if (printingParametersModel.DetectionThresholdStandardIdle != null)
                {
                    Deflection dummy = new Deflection((double)printingParametersModel.DetectionThresholdStandardIdle, false);
                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(ThresholdStandardIdle)} of {dummy} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");
                    ThresholdStandardIdle = dummy;
                }
                if (printingParametersModel.DetectionThresholdSensitive != null)
                {
                    Deflection dummy = new Deflection((double)printingParametersModel.DetectionThresholdSensitive, false);
                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(ThresholdSensitive)} of {dummy} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");
                    ThresholdSensitive = dummy;
                }
                if (printingParametersModel.DetectionThresholdSensitiveMin != null)
                {
                    Deflection dummy = new Deflection((double)printingParametersModel.DetectionThresholdSensitiveMin, false);
                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(ThresholdSensitiveMin)} of {dummy} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");
                    ThresholdSensitiveMin = dummy;
                }
                if (printingParametersModel.DetectionThresholdSensitiveMax != null)
                {
                    Deflection dummy = new Deflection((double)printingParametersModel.DetectionThresholdSensitiveMax, false);
                    if (!Printer3DSettingsV1.DeflectionRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(ThresholdSensitiveMax)} of {dummy} is outside valid range of {Printer3DSettingsV1.DeflectionRange}.");
                    ThresholdSensitiveMax = dummy;
                }

                // TriggerEstimate and MuteAfterStageMotion are plain integers. Each is checked
                // against its own range, with no unit conversion.
                if (printingParametersModel.TriggerEstimate != null)
                {
                    ushort dummy = (ushort)printingParametersModel.TriggerEstimate;
                    if (!Printer3DSettingsV1.TriggerEstimateRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(TriggerEstimate)} of {dummy} is outside valid range of {Printer3DSettingsV1.TriggerEstimateRange}.");
                    TriggerEstimate = (ushort)dummy;
                }
                if (printingParametersModel.MuteAfterStageMotion != null)
                {
                    byte dummy = (byte)printingParametersModel.MuteAfterStageMotion;
                    if (!Printer3DSettingsV1.MuteAfterStageMotionRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(MuteAfterStageMotion)} of {dummy} is outside valid range of {Printer3DSettingsV1.MuteAfterStageMotionRange}.");
                    MuteAfterStageMotion = (byte)dummy;
                }
                // Both timeouts are in minutes and share TimeOutRange, so 30 becomes a 30 minute
                // Time.
                if (printingParametersModel.TimeoutDuration != null)
                {
                    Time dummy = Time.FromMinutes((double)printingParametersModel.TimeoutDuration);
                    if (!Printer3DSettingsV1.TimeOutRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(TimeoutDuration)} of {dummy} is outside valid range of {Printer3DSettingsV1.TimeOutRange}.");
                    TimeoutDuration = dummy;
                }

                if (printingParametersModel.TipBreathingTimeoutDuration != null)
                {
                    Time dummy = Time.FromMinutes((double)printingParametersModel.TipBreathingTimeoutDuration);
                    if (!Printer3DSettingsV1.TimeOutRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(TipBreathingTimeoutDuration)} of {dummy} is outside valid range of {Printer3DSettingsV1.TimeOutRange}.");
                    TipBreathingTimeoutDuration = dummy;
                }

                // The action is kept as text. It must equal one of the display names listed on
                // Printer3DSettingsV1 and is stored in TimeoutActionString, not turned into a
                // TimeOutAction value.
                if (printingParametersModel.TimeoutAction != null)
                {
                    string dummy = printingParametersModel.TimeoutAction;
                    if (!Printer3DSettingsV1.TimeOutActionsDisplayNames.Contains(dummy))
                        throw new Exception($"The value of {nameof(TimeOutAction)} of {dummy} is outside valid range of {Printer3DSettingsV1.TimeOutActionsDisplayNames}.");
                    TimeoutActionString = dummy;
                }

                // The tip breathing action is checked against its own list of display names, which
                // is separate from the list for the general timeout.
                if (printingParametersModel.TipBreathingTimeOutAction != null)
                {
                    string dummy = printingParametersModel.TipBreathingTimeOutAction;
                    if (!Printer3DSettingsV1.TipBreathingTimeOutActionsDisplayNames.Contains(dummy))
                        throw new Exception($"The value of {nameof(TipBreathingTimeOutAction)} of {dummy} is outside valid range of {Printer3DSettingsV1.TipBreathingTimeOutActionsDisplayNames}.");
                    TipBreathingTimeoutActionString = dummy;
                }

                // The three tip breathing limits (consecutive, per probe and per print list) are
                // cast to uint and share TipBreathingCountRange.
                if (printingParametersModel.TipBreathingMaxConsecutive != null)
                {
                    uint dummy = (uint)printingParametersModel.TipBreathingMaxConsecutive;
                    if (!Printer3DSettingsV1.TipBreathingCountRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(MaxConsecutiveTipBreaths)} of {dummy} is outside valid range of {Printer3DSettingsV1.TipBreathingCountRange}.");
                    MaxConsecutiveTipBreaths = (uint)dummy;
                }

                if (printingParametersModel.TipBreathingMaxPerProbe != null)
                {
                    uint dummy = (uint)printingParametersModel.TipBreathingMaxPerProbe;
                    if (!Printer3DSettingsV1.TipBreathingCountRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(MaxPerProbeTipBreaths)} of {dummy} is outside valid range of {Printer3DSettingsV1.TipBreathingCountRange}.");
                    MaxPerProbeTipBreaths = (uint)dummy;
                }

                if (printingParametersModel.TipBreathingMaxPerPrintList != null)
                {
                    uint dummy = (uint)printingParametersModel.TipBreathingMaxPerPrintList;
                    if (!Printer3DSettingsV1.TipBreathingCountRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(MaxPerPrintListTipBreaths)} of {dummy} is outside valid range of {Printer3DSettingsV1.TipBreathingCountRange}.");
                    MaxPerPrintListTipBreaths = (uint)dummy;
                }

                // Pressures are read in millibar, and each sign is checked against its own range.
                if (printingParametersModel.TipBreathingNegativePressure != null)
                {
                    Pressure dummy = Pressure.FromMillibar((double)printingParametersModel.TipBreathingNegativePressure);
                    if (!Printer3DSettingsV1.NegativePressureRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(PressureNegative)} of {dummy} is outside valid range of {Printer3DSettingsV1.NegativePressureRange}.");
                    PressureNegative = dummy;
                }

                // Hold times become TimeSpan values from minutes, so 1.5 becomes 00:01:30. Both
                // hold times share PressureHoldTimeSpanRange.
                if (printingParametersModel.TipBreathingNegativePressureHoldTime != null)
                {
                    TimeSpan dummy = TimeSpan.FromMinutes((double)printingParametersModel.TipBreathingNegativePressureHoldTime);
                    if (!Printer3DSettingsV1.PressureHoldTimeSpanRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(NegativePressureHoldTime)} of {dummy} is outside valid range of {Printer3DSettingsV1.PressureHoldTimeSpanRange}.");
                    NegativePressureHoldTime = dummy;
                }

                if (printingParametersModel.TipBreathingPositivePressure != null)
                {
                    Pressure dummy = Pressure.FromMillibar((double)printingParametersModel.TipBreathingPositivePressure);
                    if (!Printer3DSettingsV1.PositivePressureRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(PressurePositive)} of {dummy} is outside valid range of {Printer3DSettingsV1.PositivePressureRange}.");
                    PressurePositive = dummy;
                }
                if (printingParametersModel.TipBreathingPositivePressureHoldTime != null)
                {
                    TimeSpan dummy = TimeSpan.FromMinutes((double)printingParametersModel.TipBreathingPositivePressureHoldTime);
                    if (!Printer3DSettingsV1.PressureHoldTimeSpanRange.IsWithinRange(dummy))
                        throw new Exception($"The value of {nameof(PositivePressureHoldTime)} of {dummy} is outside valid range of {Printer3DSettingsV1.PressureHoldTimeSpanRange}.");
                    PositivePressureHoldTime = dummy;
                }

                // Reached only when every supplied value passed its check. Fields that were null
                // do not count against success.
                ParametersLoadSuccess = true;
            }
            catch (Exception ex)
            {
                // The warning goes through the application dispatcher so the dialog is created on
                // the UI thread, even if the job is built on another thread. Invoke waits for the
                // delegate to return before the warning is logged.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.Show("Warning", ex.ToString(), "Failed to load printing parameters", MessageBoxButton.OK, CustomMessageBoxImage.Warning);
                });
                logger.Warn("Failed to load printing parameters: " + ex.ToString());
            }
        }

        /// <summary>
        /// Restores the job from a stored batch item by copying every value, including
        /// VersionNumber, straight from it as already-typed units. The values are taken as stored,
        /// without the range checks of the settings overload. An exception is only logged, with no
        /// dialog, and ParametersLoadSuccess is then not set.
        /// </summary>
        private void ReadPrintingParameters(StoringAndRestoringBatchItem info)
        {
            try
            {
                // The version comes from the stored item, not the fixed 2 that the constructors
                // set.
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

                // The tip breathing values are copied as a group, in the same typed forms the
                // settings overload produces: Time for the timeout, uint for the counts, Pressure
                // for the pressures and TimeSpan for the hold times.
                TipBreathingTimeoutActionString = info.TipBreathingTimeoutActionString;
                TipBreathingTimeoutDuration = info.TipBreathingTimeoutDuration;
                MaxConsecutiveTipBreaths = info.MaxConsecutiveTipBreaths;
                MaxPerProbeTipBreaths = info.MaxPerProbeTipBreaths;
                MaxPerPrintListTipBreaths = info.MaxPerPrintListTipBreaths;
                PressureNegative = info.PressureNegative;
                PressurePositive = info.PressurePositive;
                NegativePressureHoldTime = info.NegativePressureHoldTime;
                PositivePressureHoldTime = info.PositivePressureHoldTime;


                ParametersLoadSuccess = true;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to load printing parameters: " + ex.ToString());
            }
        }

        public override void UpdateTransformation(Vector2D translation, Angle rotationAngle, Pos2D rotationCenter)
        {
           
        }

        public override void UpdateTransformation(TransformationBoxVM transformation)
        {
           
        }

        public override void ResetTransformation()
        {
        }

        public override void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction)
        {

        }
    }
}
