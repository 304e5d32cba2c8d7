using System;
using System.Globalization;
using System.IO;

namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// The parameters a print ran with, one "name,value" line per <see cref="PrintProperties"/> property.
    /// </summary>
    public class PropertiesLogFile : PrintLogFile
    {
        private const int CurrentVersion = 1;
        private const string Name = "PropertiesLog";
        public const string Suffix = "_PL.txt";

        protected override string Header { get; } = "Property,Value";

        public PropertiesLogFile(string exportDirectory, string tempDirectory, string fileName)
            : base(exportDirectory, tempDirectory, fileName, CurrentVersion, Name)
        { }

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

        public void Write(PrintProperties properties)
        {
            foreach (var property in typeof(PrintProperties).GetProperties())
            {
                Append(property.Name + "," + Convert.ToString(property.GetValue(properties), CultureInfo.InvariantCulture));
            }
        }
    }
}
