using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Writes print structure files in the V3 format that <see cref="PrintStructureFileReader"/> reads,
    /// with the start position in the given coordinate system.
    /// </summary>
    public class PrintStructureFileWriter : IPrintStructureFileWriter
    {
        private readonly CoordinateSystem coordinateSystem;

        public PrintStructureFileWriter(CoordinateSystem coordinateSystem)
        {
            this.coordinateSystem = coordinateSystem;
        }

        public void Write(PrintStructure printStructure, string path, ProcessTypeEnum processType)
        {
            Write(path, printStructure.HashtagParameters, printStructure.StartPos2D, printStructure.GetMoveInstructions()
                .Select(m => Format(m.X, m.Y, m.Z, m.Pressure, m.RelPot)));
        }

        /// <summary>
        /// Writes a job as it was printed (rotation and translation applied), with the detection
        /// of each voxel, whether it was processed and the Z height of the last ten voxels.
        /// </summary>
        public void Write(PrintJob printJob, string path, ProcessTypeEnum processType)
        {
            Write(path, printJob.PrintStructure.HashtagParameters, printJob.GetStartPos(), printJob.GetMoveInstructions()
                .Select(m => Format(m.X, m.Y, m.Z, m.Pressure, m.RelPot) + "," + m.HowWasTheVoxelDetected + "," + m.IsProcessed + ","
                             + m.ZHeightFromLast10Voxels.ToString(CultureInfo.InvariantCulture)));
        }

        private void Write(string path, IDictionary<string, string> parameters, Pos2D startPos, IEnumerable<string> moves)
        {
            Pos2D start = startPos.To(coordinateSystem);
            var lines = new List<string> { "V3" };
            lines.AddRange(parameters.Select(p => "#" + p.Key + "," + p.Value));
            lines.Add(PrintStructureTagContainer.StartPositionTag + "," + Format(start.X.ToMicrometer(), start.Y.ToMicrometer()));
            lines.AddRange(moves);
            File.WriteAllLines(path, lines);
        }

        private static string Format(params double[] values)
        {
            return string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
