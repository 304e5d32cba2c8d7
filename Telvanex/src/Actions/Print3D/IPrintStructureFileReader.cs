namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Reads a print structure from a file
    /// </summary>
    public interface IPrintStructureFileReader
    {
        /// <summary>
        /// Read the file and return a print structure
        /// </summary>
        /// <param name="file">The file that should be read in</param>
        /// <param name="printJob">Is used to set specific properties in the PrintStructure by the format like chip or cantilever names</param>
        /// <returns></returns>
        public PrintStructure Read(string file, PrintJob printJob);
        /// <summary>
        /// As <see cref="Read(string, PrintJob)"/>, reporting the file version (its first line).
        /// </summary>
        public PrintStructure Read(string file, PrintJob printJob, Action<string> fileVersion);
        /// <summary>
        /// Takes the same arguments as Read and returns nothing, so any result of reading ahead
        /// ends up in the print job or the reader itself.
        /// </summary>
        public void PreRead(string file, PrintJob printJob);
        /// <summary>
        /// As <see cref="PreRead(string, PrintJob)"/>, giving the layout name of the header and reporting the file version.
        /// </summary>
        public void PreRead(string file, PrintJob printJob, ref string layoutName, Action<string> fileVersion);
    }
}
