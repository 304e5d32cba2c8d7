using System.IO;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Produces collision-free file paths so that exports sharing a base name
    /// do not overwrite each other.
    /// </summary>
    public static class ExportFileNaming
    {
        /// <summary>
        /// Upper bound on suffixes tried; past it the original, existing path is returned.
        /// </summary>
        private const int MaximumAttempts = 1000;

        /// <summary>
        /// Returns <paramref name="path"/> unchanged when it is free, otherwise the first
        /// <c>&lt;base&gt; (1)</c>, <c>&lt;base&gt; (2)</c>, ... that does not exist.
        /// </summary>
        public static string GetAvailablePath(string path)
        {
            // Null or empty paths come back unchanged, as do paths with no existing file.
            if (string.IsNullOrEmpty(path) || (File.Exists(path) == false))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);

            for (int suffix = 1; suffix <= MaximumAttempts; suffix++)
            {
                // report.csv becomes report (1).csv, then report (2).csv. A null directory is
                // treated as empty.
                string candidate = Path.Combine(directory ?? string.Empty, $"{baseName} ({suffix}){extension}");
                if (File.Exists(candidate) == false)
                {
                    return candidate;
                }
            }

            // Unrealistically crowded directory - keep the original path rather than loop forever.
            return path;
        }
    }
}
