/*
 * Declares geometry that returns an array of clearance values for a list of batch items and
 * expands a given bounding box.
 */
using System.Collections.Generic;
using Telvanex.Actions.Print3D;

namespace Telvanex.CollisionChecking
{
    public interface IConsumableGeometry
    {
        public double[] Clearance(IList<StructureBatchItem> itemsForCheck);
        public BoundingBox GetExpandedBoundingBox(BoundingBox boundingBox);
    }
}
