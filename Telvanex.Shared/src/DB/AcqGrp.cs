using ProtoBuf;

namespace Telvanex.DB
{
    /// <summary>
    /// Stored acquisition group; its channels are stored as child results.
    /// </summary>
    [ProtoContract]
    public class AcqGrp
    {
        [ProtoMember(1)]
        public double samplingRate { get; set; }

        [ProtoMember(2)]
        public string userTag { get; set; }
    }
}
