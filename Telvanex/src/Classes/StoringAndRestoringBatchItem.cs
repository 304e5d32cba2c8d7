/*
 * Plain data holder for one batch print item. It gathers the item's status and an exception, its
 * approach and detection settings, the placement translation and rotation, the extents processed
 * so far, timeout and tip-breathing limits, and a detection record for each processed voxel. It
 * has no behaviour beyond starting with an empty detection list, so every other value is whatever
 * callers assign.
 */
using Telvanex.Actions.Print3D;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;

namespace Telvanex.Classes
{
    public class StoringAndRestoringBatchItem
    {
        public BatchItem<PrintJobBase>.States State;
        public BatchItem<PrintJobBase>.States InitialState;
        public Exception Exception;

        public int VersionNumber { get; set; }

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

        public Length ProcessedMaxX { get; set; }
        public Length ProcessedMaxY { get; set; }
        public Length ProcessedMinX { get; set; }
        public Length ProcessedMinY { get; set; }
        public Length ProcessedHighestRelativeZ { get; set; }
        public bool WasAtLeastPartOfTheJobProcessed { get; set; }
        public Time TimeoutDuration { get; set; }
        public string TimeoutActionString { get; set; }

        /// <summary>
        /// Unlike the settings above, the tip-breathing values have protected setters. Outside code
        /// can read them, but only this class or a subclass can assign them.
        /// </summary>
        public Time TipBreathingTimeoutDuration { get; protected set; }
        public string TipBreathingTimeoutActionString { get; protected set; }
        public Pressure PressureNegative { get; protected set; }
        public Pressure PressurePositive { get; protected set; }
        /// <summary>
        /// These hold times use TimeSpan, while the timeouts above use the Time unit type. Any
        /// conversion between the two falls to the code that fills this object.
        /// </summary>
        public TimeSpan NegativePressureHoldTime { get; protected set; }
        public TimeSpan PositivePressureHoldTime { get; protected set; }
        public uint MaxPerProbeTipBreaths { get; protected set; }
        public uint MaxConsecutiveTipBreaths { get; protected set; }
        public uint MaxPerPrintListTipBreaths { get; protected set; }


        public int NumberOfProcessedInstructions;
        public string SourceFile;
        public Deflection ApproachDetectionThreshold;
        public Length DetectedZHeightAfterApproach;
        public IList<VoxelDetection> HowProcessedVoxelsWereDetected;
        /// <summary>
        /// The detection list starts empty, so code adding entries needs no null check. As a public
        /// field it can still be replaced, including with null.
        /// </summary>
        public StoringAndRestoringBatchItem()
        {
            HowProcessedVoxelsWereDetected = new List<VoxelDetection>();
        }
    }
}
