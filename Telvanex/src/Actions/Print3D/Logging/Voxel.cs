namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// A voxel found by the <see cref="VoxelDetector"/>. Duration is in ms; the setpoint tick index
    /// is -1 and the Z level 0 when no setpoint was reached while it was printed.
    /// </summary>
    public class Voxel
    {
        public Voxel(VoxelDetection detection, double maxDeflection, double duration, long setpointTickIndex, double setpointZLevel)
        {
            Detection = detection;
            MaxDeflection = maxDeflection;
            Duration = duration;
            SetpointTickIndex = setpointTickIndex;
            SetpointZLevel = setpointZLevel;
        }

        public VoxelDetection Detection { get; }

        public double MaxDeflection { get; }

        public double Duration { get; }

        public long SetpointTickIndex { get; }

        public double SetpointZLevel { get; }
    }
}
