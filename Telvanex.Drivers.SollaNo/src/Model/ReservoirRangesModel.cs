using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// Reservoir pressure ranges
    /// </summary>
    public class ReservoirRangesModel
    {
        /// <summary>
        /// Min value for reservoir pressure.
        /// </summary>
        [JsonPropertyName("rpmin")]
        public float rpmin { get; set; }

        /// <summary>
        /// Max value for reservoir pressure.
        /// </summary>
        [JsonPropertyName("rpmax")]
        public float rpmax { get; set; }

        /// <summary>
        /// Min value for reservoir vacuum.
        /// </summary>
        [JsonPropertyName("rvmin")]
        public float rvmin { get; set; }

        /// <summary>
        /// Max value for reservoir vacuum.
        /// </summary>
        [JsonPropertyName("rvmax")]
        public float rvmax { get; set; }
    }
}
