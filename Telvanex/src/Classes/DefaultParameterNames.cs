/*
 * Holds a shared default operator name constant.
 */
namespace Telvanex.Classes
{
    public class DefaultParameterNames
    {
        public const string DefaultOperatorName = "???";
    }
}
