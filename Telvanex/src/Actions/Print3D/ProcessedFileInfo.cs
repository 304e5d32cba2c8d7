/*
 * Holds the extents of the processed part of a job, all zero by default. PrintJob.GetBoundingBox
 * adds the start position to the X/Y bounds and uses the highest relative Z as the box top when
 * the job is in the list.
 */
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
    public class ProcessedFileInfo
    {
        public bool wasAtLeastPartOfTheJobProcessed = false;
        public Length ProcessedMaxX = Length.FromMicrometer(0);
        public Length ProcessedMaxY = Length.FromMicrometer(0);
        public Length ProcessedMinX = Length.FromMicrometer(0);
        public Length ProcessedMinY = Length.FromMicrometer(0);
        public Length ProcessedHighestRelativeZ = Length.FromMicrometer(0);

        /// <summary>
        /// Arguments go max before min for each axis, unlike the field order.
        /// </summary>
        public ProcessedFileInfo(Length _ProcesedMaxX, Length _ProcesedMinX, Length _ProcesedMaxY, Length _ProcesedMinY, Length _ProcessedRelativeMaxZ, bool _wasAtLeastPartOfTheJobProcessed)
        {
            ProcessedMaxX = _ProcesedMaxX;
            ProcessedMinX = _ProcesedMinX;
            ProcessedMaxY = _ProcesedMaxY;
            ProcessedMinY = _ProcesedMinY;
            ProcessedHighestRelativeZ = _ProcessedRelativeMaxZ;
            wasAtLeastPartOfTheJobProcessed = _wasAtLeastPartOfTheJobProcessed;
        }
        public ProcessedFileInfo() { }
    }
}
