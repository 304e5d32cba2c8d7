/*
 * Base for one export format. Subclasses decide which results they accept and write them through
 * an IExportStreamCreator. The directory overload turns a folder and base name into a
 * FileStreamCreator.
 */
using Telvanex.Shared;

namespace Telvanex.Data
{
    public abstract class ExportInfo 
    {
        public bool AutoExport { get; protected set; }
        public string UserTypeName { get; }
        /// <summary>
        /// Calls GetUserControl on every access rather than caching the result.
        /// </summary>
        public object UserControl => this.GetUserControl();

        public abstract bool IsExportActive { get; set; }

        protected ExportInfo(string userTypeName)
        {
            this.UserTypeName = userTypeName;
        }

        public abstract bool SupportsType(IResult r);
        public abstract object GetUserControl();
        public abstract void Export(IResult r, IExportStreamCreator f);
        public virtual void Export(IResult result, string directory, string baseFileName)
        {
            Export(result, new FileStreamCreator(directory, baseFileName));
        }
    }
}
