/*
 * One reduced voxel position paired with the batch item it came from, used as a candidate point in
 * cross-file collision tests.
 */
using Telvanex.Actions.Print3D;
using static Telvanex.Actions.Print3D.BatchItem<Telvanex.Actions.Print3D.PrintJobBase>;

namespace Telvanex.CollisionChecking
{
    public class StructureBatchItem
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public BatchItem<PrintJobBase> BatchItem { get; set; }

    }

}
