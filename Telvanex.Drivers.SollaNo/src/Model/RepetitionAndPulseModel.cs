using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// Repeat count and active pulse index
    /// </summary>
    public class RepetitionAndPulseModel
    {
        /// <summary>
        /// Repeat count
        /// </summary>
        [JsonPropertyName("rep")]
        public uint rep { get; set; }

        /// <summary>
        /// Active pulse index
        /// </summary>
        [JsonPropertyName("pulseIdx")]
        public int pulseIdx { get; set; }
    }
}
