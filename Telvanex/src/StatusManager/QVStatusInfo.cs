using Telvanex.Shared.Units;

namespace Telvanex.StatusManager
{
    /// <summary>
    /// A status-bar entry showing a quantified value (title and value, e.g. the digital zoom).
    /// </summary>
    public class QVStatusInfo : IStatusInfo
    {
        public QVStatusInfo(QuantifiedValue value)
        {
            Value = value;
        }

        public QuantifiedValue Value { get; }

        public ComponentState State { get; set; }

        public string StatusReason { get; set; }
    }
}
