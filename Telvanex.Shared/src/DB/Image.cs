/*
 * Holds one picture's encoded bytes together with the encoding they are in, as a stored protobuf
 * message.
 */
using ProtoBuf;

namespace Telvanex.DB
{
    /// <summary>
    /// Encoded image data.
    /// </summary>
    [ProtoContract]
    public class Image
    {
        public enum Encodings { Png = 0 }

        [ProtoMember(1)]
        public Encodings encoding { get; set; }

        [ProtoMember(2)]
        public byte[] imageData { get; set; }
    }
}
