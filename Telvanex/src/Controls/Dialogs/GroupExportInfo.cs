/*
 * Exports a result group by loading its child results and handing each child to the first
 * registered export format that supports it. All exported children go into one subdirectory named
 * after the group's Id. Stream export is refused, and a group is recognized by an empty type hint.
 */
using Telvanex.Data;
using Telvanex.Shared;
using System.IO;
using System.Linq;

namespace Telvanex.Controls.Dialogs
{
    class GroupExportInfo : ExportInfo
    {
        /// <summary>
        /// Always reports active and ignores assignments, so group export can't be switched off.
        /// </summary>
        public override bool IsExportActive { get => true; set { } }

        public GroupExportInfo() : base("Result Group")
        {

        }

        public override void Export(IResult result, string directory, string baseFileName)
        {
            if (result is not DBResultWrapper dBResult)
                return;

            // Children must be loaded before Childs is read; a group with no children writes
            // nothing and creates no directory.
            dBResult.LoadChilds();

            if (!dBResult.Childs.Any())
                return;

            string? outputDir = null;

            foreach (DBResultWrapper child in dBResult.Childs)
            {
                // Only the first format that accepts the child is tried; if it is inactive, the
                // child is skipped rather than offered to a later format.
                var exportHandler = ExportManager.ExportFormats.FirstOrDefault(ei => ei.SupportsType(child));
                if (exportHandler != null && exportHandler.IsExportActive)
                {
                    // The directory is created on first use, so a group whose children have no
                    // active handler leaves no empty folder.
                    if (outputDir == null)
                    {
                        // For example, group Id 42 under "out" gives "out/Group42". Each child's files
                        // are named by its own Id there.
                        outputDir = Path.Combine(directory, $"Group{dBResult.InnerResult.Id}");
                        Directory.CreateDirectory(outputDir);
                    }

                    exportHandler.Export(child, outputDir, child.InnerResult.Id.ToString());
                }
            }
        }

        public override void Export(IResult r, IExportStreamCreator f)
        {
            throw new System.NotSupportedException("Stream export is not supported for result groups.");
        }

        public override object? GetUserControl()
        {
            return null;
        }

        /// <summary>
        /// Accepts only wrappers whose type hint is Empty; any other IResult is rejected.
        /// </summary>
        public override bool SupportsType(IResult r)
        {
            if (r is not DBResultWrapper dBResult)
                return false;

            return dBResult.TypeHint == Shared.Data.DBTypesExtension.ProtoResultType.Empty;
        }
    }
}
