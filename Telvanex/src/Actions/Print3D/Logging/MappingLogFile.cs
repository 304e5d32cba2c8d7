/*
 * Turns the voxels of a mapping run into absolute surface points. Each voxel is paired by order
 * with the next mapping instruction. A voxel that reached its setpoint yields the instruction's X
 * and Y shifted by the approach position, with the setpoint Z. That point is kept in
 * MappingResults and written as a CSV line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// The surface map of a mapping run: for every mapping point whose approach reached the
    /// setpoint, the absolute stage position and the Z level of the surface there.
    /// </summary>
    public class MappingLogFile : PrintLogFile
    {
        private const int CurrentVersion = 1;
        private const string Name = "MappingLog";
        private const string NumberFormat = "0.###";
        /// <summary>
        /// Mapping points relative to the approach position, in µm, consumed in list order.
        /// </summary>
        private readonly IList<MoveInstruction> instructions;
        private readonly IDictionary<string, string> hashtagParameters;
        /// <summary>
        /// Advances once per voxel, including voxels without a setpoint, so the pairing stays
        /// aligned; voxels beyond the end of the list are ignored.
        /// </summary>
        private int voxelIndex;

        /// <summary>
        /// The start (approach) position of the mapped line.
        /// </summary>
        public readonly Pos2D approachPos;

        protected override string Header { get; } = "X [µm],Y [µm],Z [µm]";

        public MappingLogFile(string exportDirectory, string tempDirectory, string fileName, IList<MoveInstruction> instructions,
                              Pos2D startPos, IDictionary<string, string> hashtagParameters)
            : base(exportDirectory, tempDirectory, fileName, CurrentVersion, Name)
        {
            this.instructions = instructions;
            this.hashtagParameters = hashtagParameters;
            approachPos = startPos;
        }

        public IList<MoveInstruction> MappingResults { get; } = new List<MoveInstruction>();

        public static string GenerateFileName(DateTime startTime, string name)
        {
            return startTime.ToString(FileDateFormat) + "_" + name;
        }

        public override void Open()
        {
            base.Open();
            // Lines of the form "#key,value" follow the two header lines and come before all data
            // lines.
            foreach (var parameter in hashtagParameters)
            {
                Append("#" + parameter.Key + "," + parameter.Value);
            }
        }

        public override void Append(PrintTick tick, Voxel voxel)
        {
            // The n-th voxel belongs to the n-th mapping point.
            if (voxel == null || voxelIndex >= instructions.Count)
            {
                return;
            }

            MoveInstruction point = instructions[voxelIndex++];
            if (voxel.SetpointTickIndex < 0)
            {
                return;
            }

            // Example: point (10, -5) with approach (1000 µm, 2000 µm) and setpoint Z 12.5 gives
            // (1010, 1995, 12.5).
            var result = new MoveInstruction(point.X + approachPos.X.ToMicrometer(), point.Y + approachPos.Y.ToMicrometer(), voxel.SetpointZLevel);
            MappingResults.Add(result);
            // Up to three decimals with a dot: 1010.12345 becomes "1010.123" and 1995 stays
            // "1995".
            Append(string.Join(",", result.X.ToString(NumberFormat, CultureInfo.InvariantCulture),
                               result.Y.ToString(NumberFormat, CultureInfo.InvariantCulture), result.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)));
        }
    }
}
