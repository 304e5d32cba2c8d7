/*
 * Checks printed voxels against the tip and consumable by packing candidate points into arrays
 * with the voxel under test last, then calling ClearanceModel.Evaluate, which returns a relative
 * clearance per point. A negative clearance on any candidate counts as a collision.
 * FindCollidingPriorItems tests the bottom voxels of one structure against the top voxels of
 * earlier structures. CountSelfCollisions walks one structure in order and tests each voxel
 * against the highest voxel of every XY column printed before it. GetExpandedBoundingBox widens a
 * box by the same consumable footprint formulas that Evaluate uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Telvanex.Actions.Print3D;
using Telvanex.Shared.Units;
using Telvanex.Settings;

namespace Telvanex.CollisionChecking
{
    /// <summary>
    /// Collision checks of printed voxels against the tip and consumable, using the clearance model.
    /// </summary>
    public sealed class BatchCollisionModel
    {
        /// <summary>
        /// Passed to every Evaluate call from this instance, so its buffers are reused across
        /// voxels and calls instead of being reallocated.
        /// </summary>
        private readonly ClearanceScratch scratch = new ClearanceScratch();

        public BatchCollisionModel(CollisionOptions options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public CollisionOptions Options { get; }

        /// <summary>The configured padding diameter in µm, or 0 if none is set.</summary>
        public double GetPaddingDiameter(IList<MoveInstruction> voxels)
        {
            // A negative, zero or NaN setting gives 0, because the comparison is false for each of
            // them; the voxel list does not affect the result.
            double padding = Options.VoxelPaddingDiameterInMicrometer;
            return padding > 0 ? padding : 0.0;
        }

        /// <summary>
        /// Reduces the voxels to the top or the bottom ones, as selected by <paramref name="keepTop"/>.
        /// </summary>
        public IList<MoveInstruction> Reduce(IList<MoveInstruction> voxels, bool keepTop)
        {
            // Coordinates are copied into parallel arrays because ReducedVoxels.Reduce takes
            // separate X, Y and Z arrays and returns indices into them.
            int count = voxels.Count;
            double[] x = new double[count];
            double[] y = new double[count];
            double[] z = new double[count];

            for (int i = 0; i < count; i++)
            {
                x[i] = voxels[i].X;
                y[i] = voxels[i].Y;
                z[i] = voxels[i].Z;
            }

            IList<int> indices = ReducedVoxels.Reduce(x, y, z, count,
                keepTop ? ReducedVoxels.Position.Top : ReducedVoxels.Position.Bottom);

            // The indices map straight back to the input list, so the result holds the input
            // MoveInstruction objects.
            List<MoveInstruction> reduced = new List<MoveInstruction>(indices.Count);
            foreach (int index in indices) reduced.Add(voxels[index]);
            return reduced;
        }

        /// <summary>
        /// Checks every bottom voxel of the current structure against the top voxels of the prior
        /// structures that lie above it.
        /// </summary>
        /// <returns>
        /// The prior items colliding with the current structure. If <paramref name="partsHit"/> is non-null, the
        /// clearance parts hit are added to it.
        /// </returns>
        public ISet<BatchItem<PrintJobBase>> FindCollidingPriorItems(
            IList<MoveInstruction> currentBottom, IList<StructureBatchItem> priorTop, double paddingDiameter,
            ISet<ClearancePart> partsHit, CancellationToken cancellationToken)
        {
            HashSet<BatchItem<PrintJobBase>> colliding = new HashSet<BatchItem<PrintJobBase>>();
            // With no bottom voxels or no prior tops there is nothing to compare, so an empty set
            // is returned.
            if (currentBottom.Count == 0 || priorTop.Count == 0) return colliding;

            // One extra slot holds the current voxel, which the clearance model expects last.
            int slot = priorTop.Count + 1;
            double[] xRelative = new double[slot];
            double[] yRelative = new double[slot];
            double[] zRelative = new double[slot];
            // Maps each packed slot back to its position in priorTop, because only the prior
            // voxels above the current one are packed.
            int[] rangeIndex = new int[slot];
            double[] zMap = new double[slot];
            ClearancePart[] zPart = new ClearancePart[slot];

            foreach (MoveInstruction bottom in currentBottom)
            {
                // On cancellation the items found so far are returned instead of throwing.
                if (cancellationToken.IsCancellationRequested) return colliding;

                int pointCount = 0;
                for (int i = 0; i < priorTop.Count; i++)
                {
                    // Only strictly higher prior voxels are candidates; one at equal or lower Z is
                    // never tested.
                    if (priorTop[i].Z > bottom.Z)
                    {
                        rangeIndex[pointCount] = i;
                        xRelative[pointCount] = priorTop[i].X;
                        yRelative[pointCount] = priorTop[i].Y;
                        zRelative[pointCount] = priorTop[i].Z;
                        pointCount++;
                    }
                }

                if (pointCount == 0) continue;

                // The current voxel goes right after the candidates, at index pointCount, because
                // Evaluate measures every point relative to the last one.
                xRelative[pointCount] = bottom.X;
                yRelative[pointCount] = bottom.Y;
                zRelative[pointCount] = bottom.Z;

                ClearanceModel.Evaluate(xRelative, yRelative, zRelative, pointCount + 1, paddingDiameter,
                    Options.Consumable, scratch, zMap, zPart);

                for (int p = 0; p < pointCount; p++)
                {
                    // Negative means the prior voxel reaches above the part's underside at its
                    // offset. Example: an underside 50 µm above the current voxel and a prior
                    // voxel 80 µm above it give 50 − 80 = −30, a hit. The current voxel's own slot
                    // is not read.
                    if (zMap[p] < 0.0)
                    {
                        colliding.Add(priorTop[rangeIndex[p]].BatchItem);
                        // None labels are kept out of partsHit, and a null set only skips the
                        // recording.
                        if (zPart[p] != ClearancePart.None && partsHit != null) partsHit.Add(zPart[p]);
                    }
                }
            }

            return colliding;
        }

        /// <summary>
        /// Checks every voxel against the tops of the columns built by the voxels before it that
        /// reach above it.
        /// </summary>
        /// <returns>
        /// The number of colliding voxels. <paramref name="firstCollidingVoxel"/> is the index of the
        /// first one, or -1 if there is none.
        /// </returns>
        public int CountSelfCollisions(IList<MoveInstruction> voxels, double paddingDiameter,
            ISet<ClearancePart> partsHit, out int firstCollidingVoxel, CancellationToken cancellationToken)
        {
            firstCollidingVoxel = -1;
            int n = voxels.Count;
            // Fewer than two voxels cannot collide with each other, so the count is 0 and the
            // first index stays -1.
            if (n < 2) return 0;

            // Columns group voxels that share an X,Y key, and each column keeps the highest Z
            // printed in it so far. There are at most n columns, which sizes the arrays.
            Dictionary<string, int> columnMap = new Dictionary<string, int>(n);
            double[] columnX = new double[n];
            double[] columnY = new double[n];
            double[] columnTopZ = new double[n];
            int columnCount = 0;
            double tallestZ = double.NegativeInfinity;

            int slot = n + 1;
            double[] xRelative = new double[slot];
            double[] yRelative = new double[slot];
            double[] zRelative = new double[slot];
            double[] zMap = new double[slot];
            ClearancePart[] zPart = new ClearancePart[slot];
            int totalColliding = 0;

            for (int i = 0; i < n; i++)
            {
                if (cancellationToken.IsCancellationRequested) return totalColliding;

                MoveInstruction voxel = voxels[i];

                // Columns are updated only after this check, so voxel i is tested against voxels 0
                // to i-1. The first voxel always skips, because tallestZ is still negative
                // infinity.
                if (tallestZ > voxel.Z)
                {
                    int pointCount = 0;
                    for (int c = 0; c < columnCount; c++)
                    {
                        if (columnTopZ[c] <= voxel.Z) continue;
                        xRelative[pointCount] = columnX[c];
                        yRelative[pointCount] = columnY[c];
                        zRelative[pointCount] = columnTopZ[c];
                        pointCount++;
                    }

                    if (pointCount > 0)
                    {
                        xRelative[pointCount] = voxel.X;
                        yRelative[pointCount] = voxel.Y;
                        zRelative[pointCount] = voxel.Z;

                        ClearanceModel.Evaluate(xRelative, yRelative, zRelative, pointCount + 1, paddingDiameter,
                            Options.Consumable, scratch, zMap, zPart);

                        bool collided = false;
                        for (int p = 0; p < pointCount; p++)
                        {
                            if (zMap[p] < 0.0)
                            {
                                collided = true;
                                if (zPart[p] != ClearancePart.None && partsHit != null) partsHit.Add(zPart[p]);
                            }
                        }

                        // A voxel counts once however many columns it hits, so the result counts
                        // voxels, not pairs.
                        if (collided)
                        {
                            totalColliding++;
                            if (firstCollidingVoxel < 0)
                            {
                                firstCollidingVoxel = i;
                            }
                        }
                    }
                }

                // Keys use the round-trip R format in the invariant culture, so only coordinates
                // that format identically share a column.
                string columnKey = ColumnKey(voxel.X, voxel.Y, i);

                if (!columnMap.TryGetValue(columnKey, out int columnIndex))
                {
                    columnIndex = columnCount++;
                    columnMap.Add(columnKey, columnIndex);
                    columnX[columnIndex] = voxel.X;
                    columnY[columnIndex] = voxel.Y;
                    columnTopZ[columnIndex] = double.NegativeInfinity;
                }

                if (voxel.Z > columnTopZ[columnIndex]) columnTopZ[columnIndex] = voxel.Z;
                if (voxel.Z > tallestZ) tallestZ = voxel.Z;
            }

            return totalColliding;
        }

        /// <summary>
        /// Expands the bounding box by the footprint of the consumable, including the gluing
        /// tolerance and the voxel padding.
        /// </summary>
        public BoundingBox GetExpandedBoundingBox(BoundingBox boundingBox)
        {
            // Uses the same adapter formulas as Evaluate, with the option padding as the diameter:
            // full padding along X and half padding on each Y side.
            AdapterGeometry geometry = AdapterGeometry.For(Options.Consumable.AdapterVersion);

            double cmd = Options.Consumable.GluingToleranceInDegrees * Math.PI / 180.0;
            double sinCmd = Math.Sin(cmd);
            double cosCmd = Math.Cos(cmd);

            double paddingMargin = Math.Max(Options.VoxelPaddingDiameterInMicrometer, 0.0);

            double yExtent = Math.Max(Math.Abs(geometry.YConsumableMin), Math.Abs(geometry.YConsumableMax));
            double marginX = geometry.XConsumable * cosCmd + yExtent * sinCmd + geometry.ConsumableRadius + paddingMargin;
            double marginYMin = geometry.YConsumableMin * cosCmd - geometry.XConsumable * sinCmd - geometry.ConsumableRadius - paddingMargin / 2.0;
            double marginYMax = geometry.YConsumableMax * cosCmd + geometry.XConsumable * sinCmd + geometry.ConsumableRadius + paddingMargin / 2.0;

            boundingBox.MinX += Length.FromMicrometer(-marginX);
            boundingBox.MaxX += Length.FromMicrometer(marginX);
            // Y is applied mirrored. MinY moves by the upper reach and MaxY by the lower one, so
            // the box covers every voxel position y whose footprint, from y + marginYMin to y +
            // marginYMax, overlaps the original box.
            boundingBox.MinY += Length.FromMicrometer(-marginYMax);
            boundingBox.MaxY += Length.FromMicrometer(-marginYMin);
            // Only MaxZ grows, by the consumable height plus its edge radius; MinZ stays as it is.
            boundingBox.MaxZ += Length.FromMicrometer(geometry.ZConsumable + geometry.ConsumableRadius);

            return boundingBox;
        }

        private static string ColumnKey(double x, double y, int voxelIndex)
        {
            // The leading null character keeps NaN keys apart from any formatted number, and the
            // voxel index gives each NaN voxel its own column.
            if (double.IsNaN(x) || double.IsNaN(y)) return "\0nan" + voxelIndex;
            return x.ToString("R", CultureInfo.InvariantCulture) + "," + y.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
