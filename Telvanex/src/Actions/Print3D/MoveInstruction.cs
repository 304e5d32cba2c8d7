/*
 * Holds one move of a print structure: a target position in micrometres, a pressure in millibar,
 * and bookkeeping for voxel detection and processing. The three constructors build a move from raw
 * values or from another move. The conversion methods wrap the raw numbers in the shared unit
 * types.
 */
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
    public class MoveInstruction
    {
        public MoveInstruction()
        {
        }

        /// <summary>
        /// RelPot is set to 0 here. SourceLine is not set and stays 0. A call with four numbers
        /// resolves to this overload, because the next one needs relPot.
        /// </summary>
        public MoveInstruction(
            double x,
            double y,
            double z,
            double pressure = 0,
            VoxelDetection howWasTheVoxelDetected = VoxelDetection.VoxelWasNotDetectedYet,
            double zHeightFromLast10Voxels = 0,
            bool isProcessed = false)
        {
            X = x;
            Y = y;
            Z = z;
            RelPot = 0;
            Pressure = pressure;
            IsProcessed = isProcessed;
            ZHeightFromLast10Voxels = zHeightFromLast10Voxels;
            HowWasTheVoxelDetected = howWasTheVoxelDetected;
        }

        /// <summary>
        /// Used when a relPot value is given as the fifth numeric argument.
        /// </summary>
        public MoveInstruction(
            double x,
            double y,
            double z,
            double pressure,
            double relPot,
            VoxelDetection howWasTheVoxelDetected = VoxelDetection.VoxelWasNotDetectedYet,
            double zHeightFromLast10Voxels = 0, bool isProcessed = false)
        {
            X = x;
            Y = y;
            Z = z;
            Pressure = pressure;
            RelPot = relPot;
            IsProcessed = isProcessed;
            ZHeightFromLast10Voxels = zHeightFromLast10Voxels;
            HowWasTheVoxelDetected = howWasTheVoxelDetected;
        }

        /// <summary>
        /// Copies the position, pressure, RelPot and SourceLine from m. The detection state, Z
        /// height and IsProcessed come from the arguments, so by default they are reset to not
        /// detected, 0 and false.
        /// </summary>
        public MoveInstruction(MoveInstruction m, VoxelDetection howWasTheVoxelDetected = VoxelDetection.VoxelWasNotDetectedYet, double zHeightFromLast10Voxels = 0, bool isProcessed = false)
        {
            X = m.X;
            Y = m.Y;
            Z = m.Z;
            Pressure = m.Pressure;
            RelPot = m.RelPot;
            SourceLine = m.SourceLine;
            IsProcessed = isProcessed;
            ZHeightFromLast10Voxels = zHeightFromLast10Voxels;
            HowWasTheVoxelDetected = howWasTheVoxelDetected;
        }

        public double X { get; set; } // Micrometer
        public double Y { get; set; } // Micrometer
        public double Z { get; set; } // Micrometer
        public double Pressure { get; set; } // Millibar
        public double RelPot { get; set; }
        public int SourceLine { get; set; }
        public bool IsProcessed { get; set; }
        public double ZHeightFromLast10Voxels { get; set; }
        public VoxelDetection HowWasTheVoxelDetected { get; set; }

        public Vector3D ToVector3D()
        {
            // Interprets the stored numbers as micrometres.
            return new Vector3D(Length.FromMicrometer(X), Length.FromMicrometer(Y), Length.FromMicrometer(Z));
        }
        /// <summary>
        /// Despite the name, returns a Pressure value created from the stored millibar number.
        /// </summary>
        public Pressure ToBar()
        {
            return Telvanex.Shared.Units.Pressure.FromMillibar(Pressure);
        }

        public override string ToString()
        {
            // RelPot, SourceLine and the detection fields are not included in the text.
            return $"({X}, {Y}, {Z}, {Pressure})";
        }
    }
}
