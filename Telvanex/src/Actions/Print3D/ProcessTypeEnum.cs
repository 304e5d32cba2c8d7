/*
 * Separates a printing process from a mapping process; PrintingProcess is zero.
 */
namespace Telvanex.Actions.Print3D
{
    public enum ProcessTypeEnum
    {
        PrintingProcess,
        MappingProcess
    }
}
