/*
 * Holds a process-wide registry of export formats and picks the first registered format that
 * accepts a given result.
 */
using System.Collections.Generic;
using Telvanex.Shared;

namespace Telvanex.Data
{
    public class ExportManager
    {
        static readonly List<ExportInfo> exportFormats = new List<ExportInfo>();

        public ExportManager() { }
        
        public static IEnumerable<ExportInfo> ExportFormats => exportFormats;

        public static void RegisterExportInfo(ExportInfo info)
        {
            lock (exportFormats)
            {
                exportFormats.Add(info);
            }
        }
        /// <summary>
        /// Registration order decides precedence. Returns null when no format supports the result.
        /// </summary>
        public static ExportInfo GetSupportingExportInfo(IResult result)
        {
            return exportFormats.Find(info => info.SupportsType(result));
        }
        
    }
}
