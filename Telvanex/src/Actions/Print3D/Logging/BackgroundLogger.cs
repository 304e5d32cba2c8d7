using System;
using System.Collections.Generic;
using System.IO;

namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// A long-running log (e.g. the chamber temperature) kept in memory and appended to its file
    /// by <see cref="Write"/>, at the latest every writeInterval milliseconds.
    /// </summary>
    public class BackgroundLogger
    {
        private readonly string path;
        private readonly string firstLine;
        private readonly string header;
        private readonly int writeInterval;
        private readonly List<string> lines = new List<string>();
        private DateTime lastWrite;

        public BackgroundLogger(string directory, string fileName, int version, string name, string header, int writeInterval)
        {
            path = Path.Combine(directory, fileName);
            firstLine = name + " V" + version;
            this.header = header;
            this.writeInterval = writeInterval;
        }

        /// <summary>
        /// Creates the file with its first lines unless it exists already.
        /// </summary>
        public void Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!File.Exists(path))
            {
                File.WriteAllLines(path, new[] { firstLine, header });
            }
            lastWrite = DateTime.Now;
        }

        public void Append(string line)
        {
            lock (lines)
            {
                lines.Add(line);
            }
            if ((DateTime.Now - lastWrite).TotalMilliseconds >= writeInterval)
            {
                Write();
            }
        }

        public void Write()
        {
            lock (lines)
            {
                File.AppendAllLines(path, lines);
                lines.Clear();
                lastWrite = DateTime.Now;
            }
        }
    }
}
