using ProtoBuf;
using ContactTypes = Telvanex.Shared.Data.CantileverInfo.ContactTypes;

namespace Telvanex.DB
{
    /// <summary>
    /// Stored cantilever data; width and length in micrometres. A value whose ...Specified flag is false is unknown.
    /// </summary>
    [ProtoContract]
    public class CantileverInfo
    {
        [ProtoMember(1)]
        public string typeName { get; set; }

        [ProtoMember(2)]
        public double width { get; set; }

        [ProtoMember(3)]
        public double length { get; set; }

        [ProtoMember(4)]
        public double sensitivity { get; set; }
        public bool sensitivitySpecified { get; set; }

        [ProtoMember(5)]
        public double springConstant { get; set; }
        public bool springConstantSpecified { get; set; }

        [ProtoMember(6)]
        public ContactTypes contactType { get; set; }
    }
}
