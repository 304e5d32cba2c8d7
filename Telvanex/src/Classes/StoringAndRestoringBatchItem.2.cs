/*
 * Holds a snapshot of a batch item's progress and of the print parameters used for it, so the item
 * can be stored and later restored. The class has no logic of its own: callers copy values in and
 * out through public fields and properties. Only the constructor acts, and it makes sure the
 * detection list exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvanex.Actions.Print3D;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Shared.Units;


namespace Telvanex.Classes
{
    public class StoringAndRestoringBatchItem
    {
        // Properties for storing and restoring BatchItems
        public BatchItem<PrintJobBase>.States State;
        /// <summary>
        /// InitialState is kept apart from State so a restore can tell the state the item started
        /// in from the one it reached.
        /// </summary>
        public BatchItem<PrintJobBase>.States InitialState;

        /// <summary>
        /// These four bounds and the highest relative Z describe the region already printed.
        /// </summary>
        public Length ProcessedMaxX { get; set; }
        public Length ProcessedMaxY { get; set; }
        public Length ProcessedMinX { get; set; }
        public Length ProcessedMinY { get; set; }
        public Length ProcessedHighestRelativeZ { get; set; }
        public bool WasAtLeastPartOfTheJobProcessed { get; set; }

        /// <summary>
        /// Exception holds the failure that stopped processing, if any;
        /// NumberOfProcessedInstructions records how far processing got.
        /// </summary>
        public Exception Exception;
        public int NumberOfProcessedInstructions;

        public int VersionNumber { get; set; }
        public string SourceFile;

        // These are the parameters from the HQ card, that have been used when printing these voxels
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
        public Deflection ThresholdSensitiveMax { get; set; }
        public Deflection ThresholdSensitiveMin { get; set; }
        public ushort TriggerEstimate { get; set; }
        public byte MuteAfterStageMotion { get; set; }
        public Length TranslationX { get; set; }
        public Length TranslationY { get; set; }
        public Angle RotationAngle { get; set; }
        public Length RotationCenterX { get; set; }
        public Length RotationCenterY { get; set; }
        public Time TimeoutDuration { get; set; }
        public String TimeoutActionString { get; set; }

        /// <summary>
        /// The tip-breathing and pressure values have protected setters, so only this class or a
        /// subclass can assign them.
        /// </summary>
        public Time TipBreathingTimeoutDuration {get; protected set;}
        public String TipBreathingTimeoutActionString {get; protected set;}
        public Pressure PressureNegative {get; protected set;}
        public Pressure PressurePositive {get; protected set;}
        public TimeSpan NegativePressureHoldTime {get; protected set;}
        public TimeSpan PositivePressureHoldTime {get; protected set;}
        public uint MaxPerProbeTipBreaths {get; protected set;}
        public uint MaxConsecutiveTipBreaths {get; protected set;}
        public uint MaxPerPrintListTipBreaths {get; protected set;}

        // These are the parameters as they are currently set in HQ (if there are any changes compared to the parameters above, they have to be updated)
        public Length DetectedZHeightAfterApproach;
        public Deflection ApproachDetectionThreshold;
        public IList<VoxelDetection> HowProcessedVoxelsWereDetected;

        /// <summary>
        /// The list is created here so HowProcessedVoxelsWereDetected is non-null and empty on a
        /// new instance; callers add to it rather than replace it.
        /// </summary>
        public StoringAndRestoringBatchItem()
        {
            HowProcessedVoxelsWereDetected = new List<VoxelDetection>();
        }
    }
}
