/*
 * Holds the move instructions of one printed structure with their micrometer bounds, start
 * position and key/value parameters. The constructors derive the bounds once from the
 * instructions, and Width, Height and Offset add half-micrometer voxel padding. Later calls mark
 * instructions as processed or replace them with detection results in place. Other calls return
 * the list or rotated copies of it, and compute a start position rotated about a given centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using log4net;

namespace Telvanex.Actions.Print3D
{
    public class PrintStructure
    {
        private object _lock = new object();
        private List<MoveInstruction> mInstructions;
        private readonly ILog logger;
        // this is useful when updating the start position so that the relative coordinates are always relative to
        // the raw start position, which must remain unchanged
        Pos2D rawStartPos2D;

        /// <summary>
        /// Only whole-list assignment takes the lock; reads and element writes go straight to the
        /// field.
        /// </summary>
        private List<MoveInstruction> moveInstructions
        {
            get { return mInstructions; }
            set { lock (_lock) { mInstructions = value; } }
        }


        public IDictionary<string, string> HashtagParameters { get; }

        /// <summary>
        /// Half a micrometer per axis: Width and Height add it on both sides, and Offset subtracts
        /// it once.
        /// </summary>
        public static readonly Vector2D VoxelOffset =
            new Vector2D(Length.FromMicrometer(0.5), Length.FromMicrometer(0.5));

        public PrintStructure(Pos2D startPos, List<MoveInstruction> moveInstructions,
                              IDictionary<string, string> hParameters)
        {
            this.moveInstructions = moveInstructions;

            this.StartPos2D = startPos;
            this.HashtagParameters = hParameters;

            // With no instructions the six bound properties are not assigned here.
            if (moveInstructions.Count > 0)
            {
                this.MaxX = Length.FromMicrometer(moveInstructions.Max(m => m.X));
                this.MaxY = Length.FromMicrometer(moveInstructions.Max(m => m.Y));
                this.MinX = Length.FromMicrometer(moveInstructions.Min(m => m.X));
                this.MinY = Length.FromMicrometer(moveInstructions.Min(m => m.Y));
                this.HighestRelativeZ = Length.FromMicrometer(moveInstructions.Max(m => m.Z));
                this.LowestRelativeZ = Length.FromMicrometer(moveInstructions.Min(m => m.Z));
            }

            // Example: MinX 10 µm and MaxX 40 µm give 30 + 2 × 0.5 = 31 µm.
            this.Width = this.MaxX - this.MinX + 2 * PrintStructure.VoxelOffset.X;
            this.Height = this.MaxY - this.MinY + 2 * PrintStructure.VoxelOffset.Y;

            this.logger = LogFactory.GetLogger(typeof(PrintStructure));
        }

        /// <summary>
        /// Only this constructor sets rawStartPos2D, which UpdateStartPosition reads.
        /// </summary>
        public PrintStructure(Pos2D startPos, List<MoveInstruction> moveInstructions,
                              IDictionary<string, string> hParameters, Pos2D rawStartPos)
        {
            this.moveInstructions = moveInstructions;

            this.StartPos2D = startPos;
            this.HashtagParameters = hParameters;

            if (moveInstructions.Count > 0)
            {
                this.MaxX = Length.FromMicrometer(moveInstructions.Max(m => m.X));
                this.MaxY = Length.FromMicrometer(moveInstructions.Max(m => m.Y));
                this.MinX = Length.FromMicrometer(moveInstructions.Min(m => m.X));
                this.MinY = Length.FromMicrometer(moveInstructions.Min(m => m.Y));
                this.HighestRelativeZ = Length.FromMicrometer(moveInstructions.Max(m => m.Z));
                this.LowestRelativeZ = Length.FromMicrometer(moveInstructions.Min(m => m.Z));
            }

            this.Width = this.MaxX - this.MinX + 2 * PrintStructure.VoxelOffset.X;
            this.Height = this.MaxY - this.MinY + 2 * PrintStructure.VoxelOffset.Y;

            this.logger = LogFactory.GetLogger(typeof(PrintStructure));
            this.rawStartPos2D = rawStartPos;
        }

        public Length HighestRelativeZ { get; }

        public Length LowestRelativeZ { get; }

        public Length MaxX { get; }

        public Length MaxY { get; }

        public Length MinX { get; }

        public Length MinY { get; }

        public Length Width { get; }

        public Length Height { get; }

        public Pos2D StartPos2D { get; private set; }

        public void UpdateStartPosition(Worktable.Worktable worktable)
        {
            // Rebuilding from the raw substrate coordinates on every call keeps repeated updates
            // from compounding.
            StartPos2D = new Pos2D(rawStartPos2D.X, rawStartPos2D.Y, worktable.SubstrateCoordinates).To(worktable.StageCoordinates);
        }

        /// <summary>
        /// Example: MinX 10 µm and MinY 5 µm give (9.5, 4.5) µm.
        /// </summary>
        public Vector2D Offset => new Vector2D(this.MinX, this.MinY) - PrintStructure.VoxelOffset;

        public string GetLayoutNameIfPresent()
        {
            // A missing "Layout" key yields an empty string rather than null.
            if (HashtagParameters.TryGetValue("Layout", out string layoutName))
                return layoutName;
            else
                return "";
        }

        /// <summary>
        /// Shifts the start position, expresses the rotation centre in that position's coordinate
        /// system, rotates in micrometers, and returns the result in StartPos2D's system.
        /// </summary>
        public Pos2D GetStartPos(Vector2D startPosTranslation, Pos2D rotationCenter, Angle angle)
        {
            var startPos = this.StartPos2D + startPosTranslation;
            Vector2D relTranslation = rotationCenter.To(startPos.CoordinateSystem).ToVector2D();

            var (newX, newY) =
                Rotate(startPos.X.ToMicrometer(), startPos.Y.ToMicrometer(), relTranslation, angle);

            return new Pos2D(Length.FromMicrometer(newX), Length.FromMicrometer(newY), this.StartPos2D.CoordinateSystem);
        }


        /// <summary>
        /// Marks the first numberOfAdditionalProcessedVoxels instructions after the processed ones,
        /// e.g. flags T,T,F,F,F with 2 mark indices 2 and 3. A count of zero marks nothing, and
        /// running past the end makes the list indexer throw; the catch logs and rethrows that
        /// exception.
        /// </summary>
        public void SetInstructionsToProcessed(int numberOfAdditionalProcessedVoxels)
        {
            try
            {
                for (int i = 0; i < moveInstructions.Count; i++)
                {
                    if (!moveInstructions[i].IsProcessed)
                    {
                        for (int j = 0; j < numberOfAdditionalProcessedVoxels; j++)
                        {
                            var temp = this.moveInstructions[i + j];
                            temp.IsProcessed = true;
                            // Each element is read, changed and stored back so the list holds the
                            // updated value.
                            this.moveInstructions[i + j] = temp;
                        }

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Replaces the first howVoxelsWereDetected.Count instructions pairwise, keeping each one's
        /// ZHeightFromLast10Voxels; a longer detection list makes the indexer throw.
        /// </summary>
        public void ModifyInstructions(IList<VoxelDetection> howVoxelsWereDetected)
        {
            for (int i = 0; i < howVoxelsWereDetected.Count; i++)
            {
                this.moveInstructions[i] = new MoveInstruction(
                    moveInstructions[i], howVoxelsWereDetected[i], moveInstructions[i].ZHeightFromLast10Voxels, true);
            }
        }

        public List<MoveInstruction> GetMoveInstructions()
        {
            // Returns the internal list itself, so changes by callers affect this structure.
            return moveInstructions;
        }

        public List<MoveInstruction> GetMoveInstructions(Angle angle)
        {
            // Builds new rotated instructions; the stored list is left unchanged.
            return moveInstructions.Select(m => Rotate(m, angle)).ToList();
        }

        private MoveInstruction Rotate(MoveInstruction m, Angle angle)
        {
            // Instructions rotate about the origin of their own relative coordinates.
            var midPoint = new Vector2D(Length.Zero, Length.Zero);
            var (x, y) = Rotate(m.X, m.Y, midPoint, angle);
            return new MoveInstruction(x, y, m.Z, m.Pressure, m.RelPot, m.HowWasTheVoxelDetected,
                                       m.ZHeightFromLast10Voxels, m.IsProcessed);
        }

        /// <summary>
        /// Rotates (x, y) in micrometers about offset by subtracting it, applying the 2D rotation
        /// matrix, and adding it back; e.g. (10, 0) about (0, 0) by 90° gives about (0, 10).
        /// </summary>
        private (double x, double y) Rotate(double x, double y, Vector2D offset, Angle angle)
        {
            double rad = angle.ToRadians();
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);

            double nx, ny;

            nx = (x - offset.X.ToMicrometer()) * cos - (y - offset.Y.ToMicrometer()) * sin;
            ny = (x - offset.X.ToMicrometer()) * sin + (y - offset.Y.ToMicrometer()) * cos;

            nx += offset.X.ToMicrometer();
            ny += offset.Y.ToMicrometer();

            return (nx, ny);
        }
    }
}
