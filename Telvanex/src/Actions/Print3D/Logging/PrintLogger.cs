using System;
using System.Collections.Generic;

namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// Feeds the capture stream of a print run through the voxel detector into the log files.
    /// </summary>
    public class PrintLogger
    {
        private readonly IVoxelDetector detector;
        private readonly List<PrintLogFile> logFiles;

        public PrintLogger(IVoxelDetector detector, int instructionCount, List<PrintLogFile> logFiles, DateTime printStart)
        {
            this.detector = detector;
            this.logFiles = logFiles;
            PrintStart = printStart;
        }

        public DateTime PrintStart { get; }

        /// <summary>
        /// Raised for every detected voxel; the 3D preview of the job follows it.
        /// </summary>
        public event Action<Voxel> VoxelAdded;

        public void InitializeLogs()
        {
            logFiles.ForEach(f => f.Open());
        }

        /// <summary>
        /// Receives one sample of the device capture stream.
        /// </summary>
        public void AppendToLogAndUpdate3DPreview(double deflection, double zLevel, int state)
        {
            var tick = new PrintTick(deflection, zLevel, state);
            detector.AddTick(tick, out Voxel voxel);
            logFiles.ForEach(f => f.Append(tick, voxel));
            if (voxel != null)
            {
                VoxelAdded?.Invoke(voxel);
            }
        }

        /// <summary>
        /// Writes the properties, names the files after the job's export name and copies them to the export directory.
        /// </summary>
        public void FinalizeLogs(PrintProperties properties, DateTime printStart, PrintJob printJob)
        {
            string name = printJob.GetFileNameForOutput();
            foreach (PrintLogFile file in logFiles)
            {
                (file as PropertiesLogFile)?.Write(properties);
                file.ChangeExportPath(printStart, name);
                file.Close();
            }
        }
    }
}
