/*
 * Defines the common base for a print job built from one source file, with results exported into
 * one directory. The constructor checks that both the file and the directory exist and fixes the
 * job's name, source path and process type. The rest of the class holds approach, detection,
 * timeout and transformation settings that callers or subclasses fill in. Virtual hooks for
 * transformation, timeout configuration, moves and bounds do nothing or return empty values here,
 * so a subclass must override them to give them effect.
 */
using Telvanex.Shared.Units;

using System;
using System.Collections.Generic;
using System.IO;

namespace Telvanex.Actions.Print3D
{
    public abstract class PrintJobBase
    {
        /// <summary>
        /// Each concrete job type must supply its own finishing step for a print that began at
        /// printStart.
        /// </summary>
        public abstract void FinalizeJob(DateTime printStart);

        protected readonly string exportDirectory;

        private bool wasReadingSuccessful;

        protected PrintJobBase(string sourceFilePath,string exportDirectory, ProcessTypeEnum prType)
        {
            // The source file is checked first, so a missing file throws FileNotFoundException
            // even when exportDirectory is also null or absent.
            if (!System.IO.File.Exists(sourceFilePath))
            {
                throw new System.IO.FileNotFoundException("Cannot access file", sourceFilePath);
            }

            // A null directory raises ArgumentNullException here rather than falling through to
            // the existence check below.
            this.exportDirectory = exportDirectory ?? throw new ArgumentNullException("exportDirectory");
            if (!Directory.Exists(this.exportDirectory))
            {
                throw new DirectoryNotFoundException("Cannot access '" + this.exportDirectory + "'");
            }
            ProcessType = prType;
            SourceFile = sourceFilePath;
            // The name drops both the folder and the extension, so "C:\jobs\part.gcode" gives
            // "part".
            Name = Path.GetFileNameWithoutExtension(sourceFilePath);
            // A newly built job always starts as not yet in the queue.
            IsJobAddedToListTool = false;

        }

        public bool WasReadingSuccessful
        {
            get => wasReadingSuccessful;
            set
            {
                wasReadingSuccessful = value;
                // Only setting false raises the event, and it is raised again on every false
                // assignment; setting true stays silent, and nothing happens when no handler is
                // attached.
                if (!wasReadingSuccessful)
                {
                    FireInCasePrintfileReadingFailed?.Invoke();
                }
            }
        }
        public event Action FireInCasePrintfileReadingFailed;
        public string Name { get; }
        public string SourceFile { get; private set; }
        public ProcessTypeEnum ProcessType { get; }
        public string StoredLocation { get; set; }
        public bool IsJobAddedToListTool { get; set; } // status to check if specific print job is already added to the queue.

        public Deflection ApproachDetectionThreshold { get; set; }
        public Length DetectedZHeightAfterApproach { get; set; }
        public Velocity InitialApproachSpeed { get; set; }
        public Length InitialRetractDistance { get; set; }
        public Length PrintRetractDistance { get; set; }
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
        /// The setters below are protected, and the base UpdateTimeoutConfiguration overloads are
        /// empty, so these values stay at their defaults unless a subclass assigns them.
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
        // The following values seem specific to themat/print3d
        public Vector2D Translation { get; protected set; }
        public Angle RotationAngle { get; protected set; }
        public Pos2D RotationCenter { get; protected set; }

        public Exception ErrorException { get; set; }


        /// <summary>
        /// Only the extension changes and the folder stays the same, so "C:\jobs\part.gcode"
        /// becomes "C:\jobs\part.mat".
        /// </summary>
        protected string GetMatFilename()
        {
            return Path.ChangeExtension(SourceFile, ".mat");
        }

        /// <summary>
        /// Because this base version is empty, Translation, RotationAngle and RotationCenter keep
        /// their defaults unless an override sets them.
        /// </summary>
        public virtual void UpdateTransformation(Vector2D translation, Angle rotationAngle, Pos2D rotationCenter)
        {
            // Empty by default as process-type specific
        }
        public virtual void UpdateTransformation(TransformationBoxVM transformation)
        {
            // Empty by default as process-type specific
        }

        public virtual void ResetTransformation()
        {
            // Empty by default as process-type specific
        }

        public virtual void ResetTransformation(TransformationBoxVM transformation)
        {
            // Empty by default as process-type specific
        }

        /// <summary>
        /// The two hold times arrive as Time but are stored as TimeSpan, so an override has to
        /// convert them itself.
        /// </summary>
        public virtual void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction,
            Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction,
            Pressure pressureNegative, Pressure pressurePositive,
            Time negativePressureHoldTime, Time positivePressureHoldTime,uint MaxConsecutiveTipBreaths, uint MaxPerProbeTipBreaths,uint maxPerPrintListTipBreaths)
        {
            // Empty by default as process-type specific
        }

        public virtual void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction)
        {
            // Empty by default as process-type specific
        }

        

        public String GetPathToTimestampedFile(String directory, String filename, DateTime printStart)
        {
            // The 24-hour pattern uses dashes instead of colons, which Windows does not allow in
            // file names, and it sorts chronologically as plain text.
            String timestamp = printStart.ToString("yyyy-MM-dd-HH-mm-ss");
            // For "log.csv" the result is the directory joined with "yyyy-MM-dd-HH-mm-ss_log.csv",
            // with the start time filled in.
            return Path.Combine(directory, timestamp + "_" + filename);
        }

        public virtual Pos2D GetStartPos()
        {
            // Without an override the start position is a newly constructed Pos2D.
            return new Pos2D();
        }

        public virtual IList<MoveInstruction> GetMoveInstructions()
        {
            return new List<MoveInstruction>();
        }

        /// <summary>
        /// The base ignores the flag and passes the call on, so a subclass that overrides only
        /// GetMoveInstructions also changes what this returns.
        /// </summary>
        public virtual IList<MoveInstruction> GetAbsoluteMoveInstructions(bool ShouldInstructionsBeProcessedOrNot)
        {
            return GetMoveInstructions();
        }

        public virtual BoundingBox GetBoundingBox()
        {
            // Without an override the bounds are an empty, newly constructed BoundingBox.
            return new BoundingBox();
        }
    }
}
