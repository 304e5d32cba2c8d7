using ProtoBuf;

namespace Telvanex.DB
{
    /// <summary>
    /// Stored acquisition collection; its groups are stored as child results.
    /// </summary>
    [ProtoContract]
    public class AcqCol
    {
        public enum Intentions
        {
            Preview = 0,
            Recording = 1,
            ResonanceSpectrum = 2,
            Sweep = 3,
            Curve = 4,
            MultiMeasurementUnit = 5
        }

        [ProtoMember(1)]
        public Intentions intention { get; set; }
    }
}
