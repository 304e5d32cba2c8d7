/*
 * Turns a print structure file into a PrintStructure. Read loads every line, takes the first as
 * the version and collects the "#" header lines through ReadHeader. It then needs a StartPos line
 * and parses each remaining non-blank line as one move. A start given in substrate coordinates is
 * converted to stage coordinates, and the print job, when given, is told which system the file
 * used. PreRead reads only up to the end of the header, to get the version and the layout name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Telvanex.Classes;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Reads print structure files (.csv/.txt, invariant culture, values in µm, mbar and mV):
    /// <code>
    /// V3                       first line: file version, V2 or V3
    /// #Layout,L12              header parameters "#name,value" (Layout, PrintfileDate, Substrate, CoordinateSystem, ...)
    /// StartPos,1200,-3400      start position; in substrate coordinates when #CoordinateSystem,Substrate
    /// 0,0,0,50,120             one move per line: X,Y,Z relative to the start, pressure, and in V3 the relative potential
    /// </code>
    /// Further columns (as in exported files) are ignored.
    /// </summary>
    public class PrintStructureFileReader : IPrintStructureFileReader
    {
        private readonly Worktable.Worktable worktable;

        public PrintStructureFileReader(Worktable.Worktable worktable)
        {
            this.worktable = worktable;
        }

        public PrintStructure Read(string file, PrintJob printJob)
        {
            return Read(file, printJob, _ => { });
        }

        public PrintStructure Read(string file, PrintJob printJob, Action<string> fileVersion)
        {
            string[] lines = File.ReadAllLines(file);
            string version = lines.Length > 0 ? lines[0].Trim() : "";
            fileVersion(version);
            int i = ReadHeader(lines, out var parameters);

            if (i >= lines.Length || !lines[i].StartsWith(PrintStructureTagContainer.StartPositionTag + ","))
            {
                // Line numbers in messages are one-based, so index i is reported as line i + 1.
                throw new InvalidDataException($"Printfile error: line {i + 1} should hold the start position ({PrintStructureTagContainer.StartPositionTag},x,y)");
            }
            // Only the first two numbers after "StartPos," are read; any further columns are
            // ignored.
            double[] start = ParseNumbers(lines[i].Substring(PrintStructureTagContainer.StartPositionTag.Length + 1), 2, i + 1);

            // Only the exact trimmed text "V3" reads five columns. Any other version, "v3"
            // included, reads four and gives a relative potential of 0.
            int columns = version == "V3" ? 5 : 4;
            var moves = new List<MoveInstruction>();
            for (i++; i < lines.Length; i++)
            {
                // Blank lines are skipped but still counted, so SourceLine keeps the file's own
                // numbering. A move at index 5 gets SourceLine 6.
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    continue;
                }
                double[] v = ParseNumbers(lines[i], columns, i + 1);
                moves.Add(new MoveInstruction(v[0], v[1], v[2], v[3], columns == 5 ? v[4] : 0) { SourceLine = i + 1 });
            }

            Length x = Length.FromMicrometer(start[0]);
            Length y = Length.FromMicrometer(start[1]);
            // The tag value must equal "Substrate" exactly (case-sensitive). A missing tag or any
            // other value means stage coordinates.
            bool onSubstrate = parameters.TryGetValue(PrintStructureTagContainer.CoordinateSystemTag, out string system)
                               && system == PrintStructureTagContainer.NameOfSubstrateCoordinateSystem;
            if (printJob != null)
            {
                SetCoordinateSystem(printJob, onSubstrate ? CoordinateSystemEnum.Substrate : CoordinateSystemEnum.Stage);
            }
            if (onSubstrate)
            {
                // The start in the substrate frame is passed on together with its stage
                // conversion.
                var rawStart = new Pos2D(x, y, worktable.SubstrateCoordinates);
                return new PrintStructure(rawStart.To(worktable.StageCoordinates), moves, parameters, rawStart);
            }
            return new PrintStructure(new Pos2D(x, y, worktable.StageCoordinates), moves, parameters);
        }

        private static void SetCoordinateSystem(PrintJob printJob, CoordinateSystemEnum coordinateSystem)
        {
            printJob.CoordinateSystemEnumeration = coordinateSystem;
        }

        public void PreRead(string file, PrintJob printJob)
        {
            string layoutName = "";
            PreRead(file, printJob, ref layoutName, _ => { });
        }

        /// <summary>
        /// Reads only the version and the header parameters; gives the layout name ("" when none).
        /// </summary>
        public void PreRead(string file, PrintJob printJob, ref string layoutName, Action<string> fileVersion)
        {
            var header = new List<string>();
            foreach (string line in File.ReadLines(file))
            {
                // The first line is always kept as the version. Collection stops at the first
                // later line without "#", so ReadLines never reads the moves.
                if (header.Count > 0 && !line.StartsWith("#"))
                {
                    break;
                }
                header.Add(line);
            }
            fileVersion(header.Count > 0 ? header[0].Trim() : "");
            ReadHeader(header.ToArray(), out var parameters);
            // The layout name is always overwritten, with "" when the header has no Layout tag.
            layoutName = parameters.TryGetValue(PrintStructureTagContainer.LayoutTag, out string layout) ? layout : "";
        }

        /// <summary>
        /// Collects the "#name,value" lines after the version line; returns the index of the first other line.
        /// </summary>
        private static int ReadHeader(string[] lines, out Dictionary<string, string> parameters)
        {
            parameters = new Dictionary<string, string>();
            int i = 1;
            for (; i < lines.Length && lines[i].StartsWith("#"); i++)
            {
                int comma = lines[i].IndexOf(',');
                if (comma < 0)
                {
                    throw new InvalidDataException($"Printfile error: line {i + 1} should be #name,value");
                }
                // The name is the text between "#" and the first comma; the value is everything
                // after that comma. For example, "#Layout, L12,x" gives name "Layout" and value
                // "L12,x". A repeated name keeps its last value.
                parameters[lines[i].Substring(1, comma - 1).Trim()] = lines[i].Substring(comma + 1).Trim();
            }
            return i;
        }

        private static double[] ParseNumbers(string line, int count, int lineNumber)
        {
            string[] parts = line.Split(',');
            var values = new double[count];
            for (int k = 0; k < count; k++)
            {
                // An empty field or a missing column fails the parse. Each value must be an
                // invariant-culture float, so "1.5" is read but "1,5" is split into two fields.
                if (k >= parts.Length || !double.TryParse(parts[k], NumberStyles.Float, CultureInfo.InvariantCulture, out values[k]))
                {
                    throw new InvalidDataException($"Printfile error: line {lineNumber} should hold {count} numbers");
                }
            }
            return values;
        }
    }
}
