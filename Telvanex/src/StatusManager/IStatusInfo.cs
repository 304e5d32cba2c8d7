/*
 * Read-write pair of a component state and the reason text for it.
 */
namespace Telvanex.StatusManager
{
    using System.Xml.Schema;

    public interface IStatusInfo
    {
        ComponentState State { get; set; }
        string StatusReason { get; set; }
    }
}
