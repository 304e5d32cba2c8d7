/*
 * Abstract base for a print job: it holds the source file identity, probe and approach settings,
 * timeout and tip-breathing settings, and the 2D transformation of a job. The constructor checks
 * that the source file and export directory exist and derives the job name from the file name. The
 * virtual geometry and transformation methods return empty defaults or do nothing, and subclasses
 * such as PrintJob override them. Reading failures are reported by setting WasReadingSuccessful to
 * false, which raises FireInCasePrintfileReadingFailed.
 */
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using static System.Collections.Specialized.BitVector32;

namespace Telvanex.Actions.Print3D
{
    public abstract class PrintJobBase
    {
        private bool wasReadingSuccessful = false;
        /// <summary>
        /// Confirmed to exist when the object is built; PrintJob.FinalizeJob writes its timestamped
        /// export copies into this directory.
        /// </summary>
        protected readonly string exportDirectory;

        /// <summary>
        /// <see cref="FireInCasePrintfileReadingFailed"/> Raised each time <see cref="WasReadingSuccessful"/> is set to false.
        /// Subscribe to this event to get feedback when reading the print file failed.
        /// </summary>
        public event Action FireInCasePrintfileReadingFailed;

        public abstract void FinalizeJob(DateTime printStart);

        public string Name { get; }

        public string NameForPresenting { get; protected set; }

        public string SourceFile { get; private set; }

        public ProcessTypeEnum ProcessType { get; }

        public string? StoredLocation { get; set; }

        /// <summary>
        /// Controls whether the printJob is in the Joblist and put in, on/ processed on prbe.
        /// </summary>
        public bool IsJobAddedToListTool { get; set; }

        public Deflection ApproachDetectionThreshold { get; set; }

        public Length DetectedZHeightAfterApproach { get; set; }

        public Velocity InitialApproachSpeed { get; set; }

        public Length InitialRetractDistance { get; set; }

        public Length PrintRetractDistance { get; set; }

        /// <summary>
        /// The RetractDistance that should be applied after a safety event occurs
        /// </summary>
        public Length SafetyRetractDistance { get; set; }

        public byte DetectionWindowStandard { get; set; }

        public byte DetectionWindowStandardIdle { get; set; }

        public Time WaitTimeBeforeApproach { get; set; }

        public Length VoxelRetractHeight { get; set; }

        public Deflection ThresholdStandard { get; set; }

        public Deflection ThresholdStandardIdle { get; set; }

        public Deflection ThresholdSensitive { get; set; }

        public Deflection ThresholdSensitiveMin { get; set; }

        public Deflection ThresholdSensitiveMax { get; set; }

        /// <summary>
        /// This setting and the pressure, hold-time, tip-breath and action settings below have
        /// protected setters and are written only by UpdateTimeoutConfiguration overrides; the base
        /// versions do nothing, so they keep their defaults.
        /// </summary>
        public Time TimeoutDuration { get; protected set; }

        public Pressure PressureNegative { get; protected set; }
        public Pressure PressurePositive { get; protected set; }
        public TimeSpan NegativePressureHoldTime { get; protected set; }
        public TimeSpan PositivePressureHoldTime { get; protected set; }
        public uint MaxPerProbeTipBreaths { get; protected set; }
        public uint MaxConsecutiveTipBreaths { get; protected set; }
        public uint MaxPerPrintListTipBreaths { get; protected set; }
        public TimeOutAction TimeOutAction { get; protected set; }
        public TimeOutAction TipBreathingTimeOutAction { get; protected set; }

        public Time TipBreathingTimeoutDuration { get; protected set; }

        public ushort TriggerEstimate { get; set; }

        public byte MuteAfterStageMotion { get; set; }

        /// <summary>
        /// Translation, RotationAngle and RotationCenter are changed only through the
        /// UpdateTransformation and ResetTransformation overrides; PrintJob passes all three into
        /// its start-position and move-instruction calculations.
        /// </summary>
        public Vector2D Translation { get; protected set; }

        public Angle RotationAngle { get; protected set; }

        /// <summary>
        /// only relevant for printing, when the machine multiple times has to print more parts on one substrate!
        /// Shift of the substrate zero in x,y direction: this is the ref position on next part of the substrate to be printed
        /// </summary>
        public Pos2D RotationCenter { get; protected set; }

        public bool WasReadingSuccessful
        {
            get
            {
                return wasReadingSuccessful;
            }
            set
            {
                wasReadingSuccessful = value;
                // The event fires on every assignment of false, including repeated ones while the
                // value is already false; assigning true never raises it.
                if (!wasReadingSuccessful)
                {
                    FireInCasePrintfileReadingFailed?.Invoke();
                }
            }
        }

        public Exception? ErrorException { get; set; }

        protected PrintJobBase([NotNull] string sourceFilePath, [NotNull] string exportDirectory, ProcessTypeEnum prType)
        {
            // The file check runs before the null check of exportDirectory, so a missing file is
            // reported first even when both arguments are bad; NotNull is only an annotation and
            // does not enforce anything.
            if (!File.Exists(sourceFilePath)) throw new FileNotFoundException("Cannot access file", sourceFilePath);

            this.exportDirectory = exportDirectory ?? throw new ArgumentNullException("exportDirectory");
            if (!Directory.Exists(this.exportDirectory)) throw new DirectoryNotFoundException("Cannot access '" + this.exportDirectory + "'");

            ProcessType = prType;
            this.SourceFile = sourceFilePath;
            // NameForPresenting starts as this bare file name; PrintJob later strips the layout
            // name from it.
            Name = Path.GetFileNameWithoutExtension(sourceFilePath);
            NameForPresenting = Name;
            IsJobAddedToListTool = false;
        }

        protected string GetMatFilename()
        {
            // ChangeExtension inserts the dot itself, so "part.csv" becomes "part.mat".
            return Path.ChangeExtension(SourceFile, "mat");
        }

        public virtual void UpdateTransformation(Vector2D translation, Angle rotationAngle, Pos2D rotationCenter) { }

        public virtual void UpdateTransformation(TransformationBoxVM transformation) { }

        public virtual void ResetTransformation() { }

        public virtual void ResetTransformation(TransformationBoxVM transformation) { }
        public virtual void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction, Pressure pressureNegative, Pressure pressurePositive, Time negativePressureHoldTime, Time positivePressureHoldTime, uint MaxConsecutiveTipBreaths, uint MaxPerProbeTipBreaths, uint maxPerPrintListTipBreaths) { }
        public virtual void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction) { }

        public string GetPathToTimestampedFile(string directory, string filename, DateTime printStart)
        {
            // HH is the 24-hour clock and the fields run from largest to smallest, so stamps with
            // the same format sort by time. The stamp and an underscore go before the file name.
            string timestamp = printStart.ToString("yyyy-MM-dd-HH-mm-ss");
            return Path.Combine(
                directory,
                timestamp + "_" + filename);
        }

        public virtual Pos2D GetStartPos()
        {
            return new Pos2D();
        }

        public virtual IList<MoveInstruction> GetMoveInstructions()
        {
            return new List<MoveInstruction>();
        }

        /// <summary>
        /// The base ignores the flag and returns GetMoveInstructions unfiltered; PrintJob overrides
        /// this to filter by IsProcessed and add the start position.
        /// </summary>
        public virtual IList<MoveInstruction> GetAbsoluteMoveInstructions(bool ShouldInstructionsBeProcessedOrNot)
        {
            return GetMoveInstructions();
        }

        public virtual BoundingBox GetBoundingBox()
        {
            return new BoundingBox();
        }
    }
}
