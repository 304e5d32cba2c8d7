using System.IO;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// A job read from a temporary file (e.g. the path of a mapping run) that is not exported when it ends.
    /// </summary>
    public class TempPrintJob : PrintJob
    {
        public TempPrintJob(string sourceFilePath, IPrintStructureFileReader fileParser, ProcessTypeEnum processType, CoordinateSystem coordinateSystem)
            : base(sourceFilePath, Path.GetTempPath(), fileParser, processType, coordinateSystem)
        {
        }

        public override void FinalizeJob(System.DateTime printStart)
        {
        }
    }
}
