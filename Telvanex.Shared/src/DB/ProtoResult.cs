using ProtoBuf;

namespace Telvanex.DB
{
    /// <summary>
    /// Stored payload of one result; at most one of the members is set (see DBTypesExtension.GetResultType).
    /// The field numbers are the stored format: never change them.
    /// </summary>
    [ProtoContract]
    public class ProtoResult
    {
        [ProtoMember(1)]
        public Image Image { get; set; }

        [ProtoMember(2)]
        public AcqCol AcqCol { get; set; }

        [ProtoMember(3)]
        public AcqGrp AcqGrp { get; set; }

        [ProtoMember(4)]
        public AcqDat AcqDat { get; set; }

        [ProtoMember(5)]
        public CantileverInfo CantileverInfo { get; set; }
    }
}
