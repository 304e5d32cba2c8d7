using System.Collections.Generic;
using ProtoBuf;

namespace Telvanex.DB
{
    /// <summary>
    /// Stored samples of one channel.
    /// </summary>
    [ProtoContract]
    public class AcqDat
    {
        [ProtoMember(1)]
        public string signalName { get; set; }

        [ProtoMember(2, IsPacked = true)]
        public List<double> data { get; } = new List<double>();
    }
}
