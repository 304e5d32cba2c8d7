using System;
using System.Globalization;
using System.IO;

namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// The raw capture stream. In development mode every tick is written, otherwise only the
    /// ticks that close a voxel.
    /// </summary>
    public class DeflectionLogFile : PrintLogFile
    {
        private const int CurrentVersion = 1;
        private const string Name = "DeflectionLog";
        public const string Suffix = "_DL.txt";
        private readonly bool developmentMode;

        protected override string Header { get; } = "Deflection [V],Z [µm],State";

        public DeflectionLogFile(string exportDirectory, string tempDirectory, string fileName, bool developmentMode)
            : base(exportDirectory, tempDirectory, fileName, CurrentVersion, Name)
        {
            this.developmentMode = developmentMode;
        }

        public static string GetLogFileName(DateTime startTime, string printStructureName)
        {
            return startTime.ToString(FileDateFormat) + "_" + printStructureName + Suffix;
        }

        /// <summary>
        /// Names the file after the job's export name, as <see cref="VoxelLogFile"/> does.
        /// </summary>
        public override void ChangeExportPath(DateTime startTime, string printStructureName)
        {
            ExportPath = Path.Combine(ExportDirectory, GetLogFileName(startTime, printStructureName));
        }

        public override void Append(PrintTick tick, Voxel voxel)
        {
            if (developmentMode || voxel != null)
            {
                Append(string.Join(",", tick.Deflection.ToString(CultureInfo.InvariantCulture),
                                   tick.ZLevel.ToString(CultureInfo.InvariantCulture), tick.State));
            }
        }
    }
}
