using System;
using System.IO;

namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// A log file of one print run. It is written to the temporary directory while the run lasts
    /// and copied to <see cref="ExportPath"/> when it is closed. The first line names the log and
    /// its version, the second is the column header.
    /// </summary>
    public abstract class PrintLogFile
    {
        /// <summary>
        /// Time stamp in front of the log file names; sorts in time order.
        /// </summary>
        public const string FileDateFormat = "yyyy-MM-dd-HH-mm-ss";

        private readonly string tempPath;
        private readonly int version;
        private readonly string name;
        private StreamWriter writer;

        protected PrintLogFile(string exportDirectory, string tempDirectory, string fileName, int version, string name)
        {
            ExportDirectory = exportDirectory;
            ExportPath = Path.Combine(exportDirectory, fileName);
            tempPath = Path.Combine(tempDirectory, fileName);
            this.version = version;
            this.name = name;
        }

        public string ExportDirectory { get; }

        public string ExportPath { get; protected set; }

        protected abstract string Header { get; }

        public virtual void Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);
            writer = new StreamWriter(tempPath, false);
            writer.WriteLine(name + " V" + version);
            writer.WriteLine(Header);
        }

        public virtual void Append(PrintTick tick, Voxel voxel)
        {
        }

        protected void Append(string line)
        {
            writer.WriteLine(line);
        }

        /// <summary>
        /// Gives the file its final name once the print structure's name for the export is known.
        /// </summary>
        public virtual void ChangeExportPath(DateTime startTime, string printStructureName)
        {
        }

        /// <summary>
        /// Closes the temporary file and copies it to the export path (a free name beside it when taken).
        /// </summary>
        public virtual void Close()
        {
            writer.Dispose();
            Directory.CreateDirectory(ExportDirectory);
            File.Copy(tempPath, ExportFileNaming.GetAvailablePath(ExportPath));
        }
    }
}
