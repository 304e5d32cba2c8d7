/*
 * Splits a stream of printer ticks into voxels by reading bit flags in each tick's State. AddTick
 * must be called once per sampled tick, in order. It counts ticks, numbers the scripting-mode
 * runs, records the approach setpoint in the first run and passes ticks from the second run to
 * DetectVoxel. DetectVoxel buffers ticks until the point-counter bits change. CreateVoxel and
 * GetVoxelDetection then turn the buffer into a Voxel, and the running totals and their change
 * events are updated. All state lives between calls, so one instance serves a single tick stream.
 */
using Telvanex.Shared.Units;
using Telvanex.Actions.Print3D.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvanex.Actions.Print3D.Logging
{
    public class VoxelDetector : IVoxelDetector
    {
        /// <summary>
        /// A tick is at the setpoint only when every bit of this value is set in State, not just
        /// some of them.
        /// </summary>
        private const int SetpointReachedState = 0x150;
        private const int ZMovementMask = 0x8;
        private const int XYMovementMask = 0x10;
        private const int PointCounterMask = 0x7;
        private const int ScriptingModeMask = 0x200000;
        private const int EarlyCollisionLimit = 9;
        /// <summary>
        /// Scripting-mode runs are numbered from 0 in the order they appear. Run 0 is the approach
        /// and run 1 holds the voxels; later runs are ignored.
        /// </summary>
        private const int ApproachScriptingModeIndex = 0;
        private const int VoxelScriptingModeIndex = 1;

        /// <summary>
        /// Ticks of the voxel being built. After a voxel closes, this list restarts with the tick
        /// that closed it.
        /// </summary>
        private readonly List<PrintTick> ticksCurrentVoxel;
        private long tickIndex;
        private long lastSetpointReachedTickIndex;
        private double lastSetpointReachedZLevel;
        private int pointCounter;
        private int currentScriptingModeIndex;
        private PrintTick? tickBefore;
        private Queue<Time> lastTenVoxelsPrintDurationQueue;
        private Time lastTenVoxelsPrintDuration;
        private Time averageVoxelTime;
        private double voxelPrintDuration;

        public VoxelDetector(double samplingRate, int maxVoxelCount)
        {
            // Infinity and NaN are rejected as well, because CreateVoxel divides by SamplingRate.
            if (samplingRate <= 0 || double.IsInfinity(samplingRate) || double.IsNaN(samplingRate))
            {
                throw new ArgumentOutOfRangeException(nameof(samplingRate), "Must be greater than 0");
            }

            if (maxVoxelCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxVoxelCount), "Must be greater than 0");
            }

            SamplingRate = samplingRate;
            MaxVoxelCount = maxVoxelCount;
            CurrentVoxelCount = 0;
            lastTenVoxelsPrintDurationQueue = new Queue<Time>();
            ApproachTickIndex = -1;
            tickIndex = 0;
            lastSetpointReachedTickIndex = -1;
            lastSetpointReachedZLevel = 0;
            currentScriptingModeIndex = -1;
            pointCounter = 0;
            tickBefore = null;
            ticksCurrentVoxel = new List<PrintTick>();
        }

        public double SamplingRate { get; }
        public long ApproachTickIndex { get; private set; }
        public int MaxVoxelCount { get; }
        public int CurrentVoxelCount { get; private set; }
        public double PrintTimeDuration { get; private set; }

        public Time LastTenVoxelsPrintDuration
        {
            get
            {
                return lastTenVoxelsPrintDuration;
            }

            private set
            {
                lastTenVoxelsPrintDuration = value;
                LastTenVoxelsPrintDurationValueChanged?.Invoke(lastTenVoxelsPrintDuration);
            }
        }

        public event Action<Time> LastTenVoxelsPrintDurationValueChanged;

        public Time AverageVoxelTime
        {
            get
            {
                return averageVoxelTime;
            }

            private set
            {
                averageVoxelTime = value;
                AverageVoxelTimeValueChanged?.Invoke(averageVoxelTime);
            }
        }

        public event Action<Time> AverageVoxelTimeValueChanged;

        public double VoxelPrintDuration
        {
            get
            {
                return voxelPrintDuration;
            }

            private set
            {
                voxelPrintDuration = value;
                VoxelPrintDurationChanged?.Invoke(voxelPrintDuration);
            }
        }

        public event Action<double> VoxelPrintDurationChanged;

        /// <summary>
        /// Returns true only for the tick that closes a voxel, and that voxel is then in the out
        /// parameter. tickIndex is 1-based, so the first tick has index 1.
        /// </summary>
        public bool AddTick(PrintTick tick, out Voxel voxel)
        {
            voxel = null;
            tickIndex++;

            if (IsInScriptingMode(tick))
            {
                // The index only advances on a transition seen between two ticks. If the very
                // first tick is already in scripting mode, that run leaves the index at -1.
                if (tickBefore != null && !IsInScriptingMode((PrintTick)tickBefore))
                {
                    currentScriptingModeIndex++;
                }

                if (currentScriptingModeIndex == ApproachScriptingModeIndex && IsSetpointReached(tick))
                {
                    // Overwritten on each setpoint tick of the approach run, so it ends as the
                    // index of the last one.
                    ApproachTickIndex = tickIndex;
                }
                else
                {
                    // Once MaxVoxelCount voxels exist, ticks are no longer buffered.
                    if (currentScriptingModeIndex == VoxelScriptingModeIndex && CurrentVoxelCount < MaxVoxelCount)
                    {
                        DetectVoxel(tick, out voxel);
                    }
                }
            }

            tickBefore = tick;
            return voxel != null;
        }

        private void DetectVoxel(PrintTick tick, out Voxel voxel)
        {
            voxel = null;

            // Setpoint ticks never close a voxel. The latest one's index and Z level are kept for
            // the voxel being built.
            if (IsSetpointReached(tick))
            {
                lastSetpointReachedTickIndex = tickIndex;
                lastSetpointReachedZLevel = tick.ZLevel;
            }
            else
            {
                // A change in the low three state bits ends the voxel. Only a change counts, so a
                // wrap from 7 to 0 works as well. The run's first non-setpoint tick sets the counter.
                if (!ticksCurrentVoxel.Exists(t => !IsSetpointReached(t)))
                {
                    pointCounter = GetPointCounter(tick);
                }
                else if (pointCounter != GetPointCounter(tick))
                {
                    voxel = CreateVoxel();
                    VoxelPrintDuration = voxel.Duration;
                    PrintTimeDuration += voxel.Duration;

                    // Rolling sum of the last ten durations. Once ten are queued the oldest is
                    // subtracted first, so the change event fires twice, the first time with a
                    // nine-voxel sum.
                    if (lastTenVoxelsPrintDurationQueue.Count >= 10)
                    {
                        LastTenVoxelsPrintDuration -= lastTenVoxelsPrintDurationQueue.Dequeue();
                    }
                    lastTenVoxelsPrintDurationQueue.Enqueue(Time.FromMilliseconds(voxel.Duration));
                    LastTenVoxelsPrintDuration += Time.FromMilliseconds(voxel.Duration);

                    CurrentVoxelCount++;
                    // Mean of the millisecond sum: voxels of 10, 20 and 30 ms give 60 / 3 = 20 ms.
                    AverageVoxelTime = Time.FromMilliseconds(PrintTimeDuration / CurrentVoxelCount);
                    ticksCurrentVoxel.Clear();
                    // A voxel without a setpoint tick reports -1 here, while the Z level keeps its
                    // earlier value.
                    lastSetpointReachedTickIndex = -1;
                    pointCounter = GetPointCounter(tick);
                }
            }

            ticksCurrentVoxel.Add(tick);
        }

        /// <summary>
        /// Called only when the buffer holds a non-setpoint tick, so Max never sees an empty list.
        /// Duration in ms: 250 ticks at 10000 give 250 / 10000 * 1000 = 25.
        /// </summary>
        private Voxel CreateVoxel()
        {
            var maxDeflection = ticksCurrentVoxel.Max(t => t.Deflection);
            var voxelDuration = ticksCurrentVoxel.Count / SamplingRate * 1000;

            return new Voxel(GetVoxelDetection(), maxDeflection, voxelDuration, lastSetpointReachedTickIndex, lastSetpointReachedZLevel);
        }

        /// <summary>
        /// The first match wins. Early collision is checked first, then a scan from the second tick
        /// for a setpoint tick whose previous tick had XY movement (Collision) or else Z movement
        /// (PointAlreadyThere).
        /// </summary>
        private VoxelDetection GetVoxelDetection()
        {
            if (IsEarlyCollision())
            {
                return VoxelDetection.EarlyCollision;
            }

            for (int i = 1; i < ticksCurrentVoxel.Count; i++)
            {
                if (IsSetpointReached(ticksCurrentVoxel[i]))
                {
                    if (IsXYMovementActive(ticksCurrentVoxel[i - 1]))
                    {
                        return VoxelDetection.Collision;
                    }
                    else if (IsZMovementActive(ticksCurrentVoxel[i - 1]))
                    {
                        return VoxelDetection.PointAlreadyThere;
                    }
                }
            }

            return VoxelDetection.Normal;
        }

        private bool IsEarlyCollision()
        {
            // Looks at the first nine buffered ticks, or fewer if the buffer is shorter.
            return ticksCurrentVoxel.Take(EarlyCollisionLimit).Any(IsSetpointReached);
        }

        private static bool IsSetpointReached(PrintTick tick)
        {
            return (tick.State & SetpointReachedState) == SetpointReachedState;
        }

        private static bool IsZMovementActive(PrintTick tick)
        {
            return (tick.State & ZMovementMask) == ZMovementMask;
        }

        private static bool IsXYMovementActive(PrintTick tick)
        {
            return (tick.State & XYMovementMask) == XYMovementMask;
        }

        private static bool IsInScriptingMode(PrintTick tick)
        {
            return (tick.State & ScriptingModeMask) == ScriptingModeMask;
        }

        private static int GetPointCounter(PrintTick tick)
        {
            return tick.State & PointCounterMask;
        }
    }
}
