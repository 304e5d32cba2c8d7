/*
 * Writes one comma-separated line per detected voxel to a print log: max deflection, duration,
 * detection name and setpoint tick index. It also builds the log's file name from the base class's
 * date format, the structure name and Suffix.
 */
using Telvanex.Actions.Print3D.Logging;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Telvanex.Actions.Print3D.Logging
{
    public class VoxelLogFile : PrintLogFile
    {
        private const string DetectionFallbackString = "Unknown";
        /// <summary>
        /// EarlyCollision and Collision share the name "Collision", so the log does not tell them
        /// apart. Values missing here are written as Unknown.
        /// </summary>
        private static readonly Dictionary<VoxelDetection, string> VoxelDetectionNames = new Dictionary<VoxelDetection, string>()
        {
            { VoxelDetection.Normal, "Normal" },
            { VoxelDetection.EarlyCollision, "Collision" },
            { VoxelDetection.Collision, "Collision" },
            { VoxelDetection.PointAlreadyThere, "PointAlreadyThere" }
        };
        private const int CurrentVersion = 1;
        private const string Name = "VoxelLog";
        public const string Suffix = "_VL.txt";

        protected override string Header { get; } =
            "Deflection [V],Duration [ms],Detection Type,Tick Index";

        public VoxelLogFile(string exportDirectory, string tempDirectory, string fileName)
            : base(exportDirectory, tempDirectory, fileName, CurrentVersion, Name)
        { }

        public override void Append(PrintTick tick, Voxel voxel)
        {
            // Ticks that did not close a voxel write nothing.
            if (voxel != null)
            {
                var type = DetectionFallbackString;

                if (VoxelDetectionNames.ContainsKey(voxel.Detection))
                {
                    type = VoxelDetectionNames[voxel.Detection];
                }

                // Invariant culture keeps the decimal point a dot, so numbers cannot clash with
                // the comma separator. Duration gets three decimals and deflection six.
                string durationString = voxel.Duration.ToString("F3", CultureInfo.InvariantCulture);
                string maxDeflection = voxel.MaxDeflection.ToString("F6", CultureInfo.InvariantCulture);
                Append(String.Join(",", maxDeflection, durationString, type, voxel.SetpointTickIndex));
            }
        }

        public static string GetLogFileName(DateTime startTime, string printStructureName)
        {
            return startTime.ToString(FileDateFormat) + "_" + printStructureName + Suffix;
        }

        /// <summary>
        /// Builds the same name as GetLogFileName, placed in ExportDirectory.
        /// </summary>
        public override void ChangeExportPath(DateTime startTime, string printStructureName)
        {
            string startTimeString = startTime.ToString(FileDateFormat);
            this.ExportPath = Path.Combine(this.ExportDirectory, startTimeString + "_" + printStructureName + Suffix);
        }
    }
}
