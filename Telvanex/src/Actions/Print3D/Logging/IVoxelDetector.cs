namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// Outcome of one detection step; Normal is 0 and the default.
    /// </summary>
    public enum VoxelDetection
    {
        Normal,
        Collision,
        EarlyCollision,
        PointAlreadyThere,
        VoxelWasNotDetectedYet
    }

    /// <summary>
    /// Fed one tick at a time; the out voxel matters only when AddTick returns true.
    /// </summary>
    public interface IVoxelDetector
    {
        double SamplingRate { get; }
        /// <summary>
        /// Index of a tick counted by the detector, held as a long so that long runs at a high
        /// sampling rate do not overflow.
        /// </summary>
        long ApproachTickIndex { get; }
        /// <summary>
        /// Adds a tick and returns if new voxel was added
        /// </summary>
        /// <param name="tick">Tick to add to detector</param>
        /// <param name="voxel">Voxel that was added</param>
        /// <returns>True if new voxel was added</returns>
        bool AddTick(PrintTick tick, out Voxel voxel);
    }
}
