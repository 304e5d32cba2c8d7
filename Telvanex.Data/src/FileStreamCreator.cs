/*
 * Opens export files by appending a suffix to a base path. For example, base "scan" with suffix
 * ".bin" gives "scan.bin".
 */
using System.IO;

namespace Telvanex.Data
{
    public class FileStreamCreator : IExportStreamCreator
    {
        private readonly string exportFileName;
        
        public FileStreamCreator(string exportPathName)
        {
            this.exportFileName = exportPathName;
        }

        public FileStreamCreator(string directory, string baseFileName) : this(Path.Combine(directory, baseFileName)) {}
        
        /// <inheritdoc />
        public Stream GetStream(string fileSuffix)
        {
            // FileMode.Create replaces any existing file with the same name.
            return new FileStream(exportFileName + fileSuffix, FileMode.Create);
        }
    }
}
