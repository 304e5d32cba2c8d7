/*
 * Tracks how far a print has advanced through a fixed list of move instructions. It keeps the
 * processed count, the size of the latest advance, and the instruction at the current position.
 */
using System;
using System.Collections.Generic;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
    public class PrintProgress
    {
        private readonly IList<MoveInstruction> moveInstructions;

        public PrintProgress(IList<MoveInstruction> moveInstructions)
        {
            this.moveInstructions = moveInstructions
                                    ?? throw new ArgumentNullException(nameof(moveInstructions));

            // The list must contain at least one instruction, because element 0 is read here as
            // the starting current instruction.
            this.CurrentMoveInstruction = moveInstructions[0];
        }

        public int Count => this.moveInstructions.Count;

        public int Processed { get; private set; }

        public int LatestProgress { get; private set; }

        public Time AverageVoxelTime { get; private set; }

        public Time LastUpdateDuration { get; private set; }

        public MoveInstruction CurrentMoveInstruction { get; private set; }


        public void Update(int processed)
        {
            int progress = processed - this.Processed;
            // Counts that do not exceed the stored count are ignored, so progress never moves
            // backwards.
            if (progress > 0)
            {
                this.Processed = processed;
                this.LatestProgress = progress;
                // The index is clamped to the last element, e.g. with 10 instructions Update(12)
                // selects index 9.
                this.CurrentMoveInstruction =
                    this.moveInstructions[Math.Min(this.moveInstructions.Count - 1, this.Processed)];
            }
        }
    }
}
